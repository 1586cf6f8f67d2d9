// Stand-in: newer .NET members the AI agent files call (AiProviderClient, AIProviders, AiAutoResponseReference).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    public static class NetCompatAi
    {
        extension(Enum)
        {
            public static string[] GetNames<TEnum>() where TEnum : struct, Enum => Enum.GetNames(typeof(TEnum));
        }

        extension(char)
        {
            public static bool IsAsciiLetterOrDigit(char c) => c < 128 && char.IsLetterOrDigit(c);
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(MatchCollection matches)
        {
            public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) { foreach (Match match in matches) yield return selector(match); }
        }

        extension(StreamReader reader)
        {
            public async Task<int> ReadAsync(Memory<char> buffer, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                var chars = new char[buffer.Length];
                int read = await reader.ReadAsync(chars, 0, chars.Length);
                chars.AsMemory(0, read).CopyTo(buffer);
                return read;
            }
        }
    }
}
