/*
 * Builds the property, CAN receive and CAN statistics docking windows and wires their events. Both
 * CAN grids are bound to collections on the shared mCanBus, so that field must be assigned before
 * those two methods are called. The editing handler makes the DATA column's text box read-only and
 * attaches a mouse-up handler to it, while other columns get an editable box with that handler
 * removed.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using Common;
using Common_UI;
using MessageHandlerSystem;
using OxyPlot.WindowsForms;
using ScriptingHandlerSystem;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
	public partial class ChromeForm : Form
	{
        private void ConstructPropertyWindow()
        {
            // Gives the right dock area 37.5% of the panel.
            dockPanel1.DockRightPortion = 0.375;
            mPropertyDockableWindow = new PropertyDockableWindow();
            mSimulatorSettingsPropertyGrid = mPropertyDockableWindow.Properties;
            mSimulatorSettingsPropertyGrid.PropertyValueChanged += propertyGrid1_PropertyValueChanged;
        }

        private void ConstructCanReceiveDockableWindow()
        {
            mCanReceiveDockableWindow = new CanCommunication.CanReceiveDockableWindow();
            mCanReceiveDockableWindow.SignalWatchRequested += (message, signalName) =>
            {
                AddSignal(message.ChannelNumber, message, signalName);
                Utilities.OpenWindow(SimulatorWindow.Signals);
            };
            mCanReceiveDockableWindow.DataGridView.EditingControlShowing += dataGridView_CanBus_EditingControlShowing;
            mCanReceiveDockableWindow.DataGridView.MouseDown += CanReceive_DataGridView_MouseDown;
            mCanReceiveDockableWindow.CanBus = mCanBus;
            mCanReceiveDockableWindow.DataGridView.DataSource = mCanBus.CanMessages;
        }

        private void ConstructCanStatisticsDockableWindow()
        {
            mCanStatisticsDockableWindow = new CanCommunication.CanStatisticsDockableWindow();
            mCanStatisticsDockableWindow.CanBus = mCanBus;
            mCanStatisticsDockableWindow.DataGridView.DataSource = mCanBus.CanBusStatistics;
        }

        private void dataGridView_CanBus_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Editors that are not text boxes are left unchanged.
            if (e.Control is not TextBoxBase textbox)
            {
                return;
            }

            if (mCanReceiveDockableWindow.DataGridView.CurrentCell is null
                || mCanReceiveDockableWindow.DataGridView.CurrentCell.OwningColumn.Name != "DATA")
            {
                // The grid can reuse one editing box across cells, so a box made read-only by an
                // earlier DATA cell is reset here.
                textbox.ReadOnly = false;
                textbox.MouseUp -= TextBox1_MouseUp;
                return;
            }

            textbox.ReadOnly = true;
            // Removing before adding keeps the handler attached at most once on a reused box.
            textbox.MouseUp -= TextBox1_MouseUp;
            textbox.MouseUp += TextBox1_MouseUp;
        }
    }
}
