/*
 * Links each settings object to its AiAgentWindow in a weak table, so property-grid editors can
 * find the window from the grid's context.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Common_DataTypes;

namespace CommunicationSimulator;

public static class AiAgentGridEditors
{
    private static readonly ConditionalWeakTable<CommunicationSimulatorSettings, AiAgentWindow> windows = new();

    public static void Register(CommunicationSimulatorSettings settings, AiAgentWindow window)
    {
        // Remove comes first because Add throws when the key already exists.
        windows.Remove(settings);
        windows.Add(settings, window);
    }

    public static AiAgentWindow? Find(ITypeDescriptorContext? context) =>
        context?.Instance is CommunicationSimulatorSettings settings && windows.TryGetValue(settings, out var window) ? window : null;
}
