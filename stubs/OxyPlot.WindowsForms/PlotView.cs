// Stand-in for OxyPlot.WindowsForms (not served): a Control that updates and renders an OxyPlot.Core PlotModel.
using System.Drawing;
using System.Windows.Forms;

namespace OxyPlot.WindowsForms
{
    /// <summary>Shows a <see cref="PlotModel"/>; painting updates the model and sets its PlotArea and axis transforms.</summary>
    public class PlotView : Control, IPlotView
    {
        private PlotModel mModel;
        private IPlotController mController;
        private bool mUpdateData = true;

        public PlotView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public PlotModel Model
        {
            get => mModel;
            set
            {
                if (ReferenceEquals(mModel, value)) return;
                if (mModel != null) ((IPlotModel)mModel).AttachPlotView(null);
                mModel = value;
                if (value != null) ((IPlotModel)value).AttachPlotView(this);
                InvalidatePlot(true);
            }
        }

        public IPlotController Controller { get => mController; set => mController = value; }

        public PlotModel ActualModel => mModel;
        Model IView.ActualModel => mModel;
        public IController ActualController => mController ??= new PlotController();
        public OxyRect ClientArea => new(0, 0, ClientSize.Width, ClientSize.Height);

        public void InvalidatePlot(bool updateData = true)
        {
            if (updateData) mUpdateData = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var model = mModel;
            e.Graphics.Clear(model?.Background.IsVisible() == true
                ? Color.FromArgb(model.Background.A, model.Background.R, model.Background.G, model.Background.B) : BackColor);
            if (model == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Update(mUpdateData);
                mUpdateData = false;
                ((IPlotModel)model).Render(new GraphicsRenderContext(e.Graphics), ClientArea);
            }
        }

        #region IPlotView feedback
        // The callers unbind every controller gesture and pan/zoom from the Control mouse events, so no manipulator asks for these.
        void IView.SetCursorType(CursorType cursorType) { }
        void IView.ShowZoomRectangle(OxyRect rectangle) { }
        void IView.HideZoomRectangle() { }
        void IPlotView.ShowTracker(TrackerHitResult trackerHitResult) { }
        void IPlotView.HideTracker() { }
        void IPlotView.SetClipboardText(string text) => Clipboard.SetText(text);
        #endregion
    }
}
