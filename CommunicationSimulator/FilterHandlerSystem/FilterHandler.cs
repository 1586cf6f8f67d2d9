using System.Linq;
using System.Text.RegularExpressions;
using Common;
using Common_DataTypes;
using CommunicationsHandlerSystem;
using MessageHandlerSystem;

namespace FilterHandlerSystem
{
    /// <summary>
    /// Marks messages the message window should leave out: a whitelist keeps only messages a rule matches,
    /// a blacklist drops messages a rule matches. Rules apply to local/device 1 or remote/device 2 messages;
    /// a side no enabled rule applies to is not filtered.
    /// </summary>
    public class FilterHandler
    {
        #region Fields
        private readonly MessageHandler mMessageHandler;
        #endregion

        public FilterSystemMode FilterSystemMode { get; set; }

        public FilterRuleLines FilterRuleLines { get; set; }

        public FilterHandler(FilterSystemMode filterSystemMode, FilterRuleLines filterRuleLines, MessageHandler messageHandler)
        {
            FilterSystemMode = filterSystemMode;
            FilterRuleLines = filterRuleLines;
            mMessageHandler = messageHandler;
        }

        /// <summary>Sets MarkAsFiltered on the packet (false when filtering is not enabled) and returns it.</summary>
        public MessagePacket Filter(MessagePacket messagePacket, BracketDataType bracketDataType, CommunicationsHandler.MessageSource source, bool enabled)
        {
            messagePacket.MarkAsFiltered = false;
            if (!enabled || messagePacket.Data == null)
                return messagePacket;
            bool device1 = source == CommunicationsHandler.MessageSource.Local || source == CommunicationsHandler.MessageSource.Device1;
            string message = messagePacket.DataAsStringWithOutTerminators();
            var rules = (FilterRuleLines ?? new FilterRuleLines())
                .Where(rule => !rule.Disable && (device1 ? rule.ApplyToLocalOrDevice1 : rule.ApplyToRemoteOrDevice2)).ToList();
            bool matched = rules.Any(rule => Matches(rule, message, bracketDataType));
            messagePacket.MarkAsFiltered = rules.Count > 0 && (FilterSystemMode == FilterSystemMode.Whitelist ? !matched : matched);
            return messagePacket;
        }

        private bool Matches(FilterRuleLine rule, string message, BracketDataType bracketDataType)
        {
            string pattern = mMessageHandler.ReplaceAllTokensInString(rule.MatchPattern ?? "", bracketDataType);
            switch (rule.Mode)
            {
                case PatternMatchMode.Exact: return message == pattern;
                case PatternMatchMode.StartsWith: return message.StartsWith(pattern);
                case PatternMatchMode.Contains: return message.Contains(pattern);
                case PatternMatchMode.RegEx:
                    try { return Regex.IsMatch(message, pattern); }
                    catch (System.ArgumentException) { return false; }
                default: return false;
            }
        }
    }
}
