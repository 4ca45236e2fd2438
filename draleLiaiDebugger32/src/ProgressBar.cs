using System.Threading;

using System.Windows.Forms;
using IESDebugger;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// title and can_cancel are ignored. Without a callback, UpdateState only records the state.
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
                callback?.Invoke(state, 0);
                autoResetEvent.Set();
            }
            else
                callback?.Invoke(state, value);
        }

        /// <summary>
        /// Blocks the caller until a final state arrives; one that arrived before this is entered
        /// returns at once. The result is always OK.
        /// </summary>
        public DialogResult ShowDialog()
        {
            autoResetEvent.WaitOne();
            return DialogResult.OK;
        }
    
    }
}
