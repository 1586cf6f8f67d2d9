/*
 * Plain data holders for named commands with their send text, a name/value pair and a last-opened
 * path. DeviceCommands is a BindingList, so adding or removing commands raises ListChanged for
 * bound controls. Its copy constructor builds new command objects rather than sharing them.
 */
using System.Xml.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
using Common;

namespace Common
{
    public class SimulatorLocalVariable
    {
        public string VariableName { get; set; }
        public string VariableValue { get; set; }
    }


    public class DeviceCommand
    {
        public DeviceCommand()
        {
        }

        /// <summary>
        /// Copies only the two string references; the copy is independent for later property
        /// assignments.
        /// </summary>
        public DeviceCommand(DeviceCommand o)
        {
            SendText = o.SendText;
            Name = o.Name;
        }

        public string SendText { get; set; }

        public string Name { get; set; }
    }

    public class ProgramState
    {
        public string LastFileOpenPath { get; set; }
    }



    public class DeviceCommands : BindingList<DeviceCommand>
    {
        public DeviceCommands()
        {
        }

        public DeviceCommands(DeviceCommands o)
        {
            // Builds a fresh DeviceCommand per element, so editing the copy's items leaves the
            // source list unchanged.
            foreach (DeviceCommand r in o)
            {
                this.Add(new DeviceCommand() { SendText = r.SendText, Name = r.Name } );
            }
        }

        public override string ToString()
        {
            // An empty string, not the type name, is what a control shows if it displays the list
            // object itself.
            return "";
        }
    }
}
