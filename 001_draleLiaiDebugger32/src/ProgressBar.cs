using System.Threading;

using System.Windows.Forms;
using IESDebugger;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// title and can_cancel are ignored. A callback must be set before UpdateState, since it is
    /// invoked unconditionally.
    /// </summary>
    class ProgressBar : IProgressBar
    {
        string state;
        public string  State
        {
            get { return state; }
            set { state = value; }
        }
        OnProgressCallback callback;

        AutoResetEvent autoResetEvent = new AutoResetEvent(false);

        public ProgressBar(string title, bool can_cancel)
        {
        }

        public void SetCallback(OnProgressCallback _callback)
        {
            callback = _callback;
        }

        public void UpdateState(string state, int value)
        {
            State = state;

            // These five states are final: they report value 0 and release ShowDialog.
            if (state == "Error" || state == "Cancel" || state == "Complete" || state == "error" || state == "done")
            {
                callback(state, 0);
                autoResetEvent.Set();
            }
            else
                callback(state, value);
        }

        /// <summary>
        /// Blocks the caller until a final state arrives. Reset discards a completion signalled
        /// earlier, so this must be entered before the work finishes. The result is always OK.
        /// </summary>
        public DialogResult ShowDialog()
        {
            autoResetEvent.Reset();
            autoResetEvent.WaitOne();
            return DialogResult.OK;
        }
    
    }
}
