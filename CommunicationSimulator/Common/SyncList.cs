using System.ComponentModel;

namespace Common
{
    /// <summary>
    /// A binding list whose change notifications reach the owner's UI thread, so worker threads can change it
    /// while a grid shows it.
    /// </summary>
    public class SyncList<T> : BindingList<T>
    {
        private readonly ISynchronizeInvoke mOwner;

        public SyncList() { }

        public SyncList(ISynchronizeInvoke owner) { mOwner = owner; }

        protected override void OnListChanged(ListChangedEventArgs e)
        {
            if (mOwner != null && mOwner.InvokeRequired && !(mOwner is Control c && (c.IsDisposed || !c.IsHandleCreated)))
                mOwner.Invoke(new System.Action(() => base.OnListChanged(e)), null);
            else
                base.OnListChanged(e);
        }
    }
}
