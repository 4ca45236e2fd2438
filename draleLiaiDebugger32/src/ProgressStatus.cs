/*
 * Stores a progress title and percentage that one thread sets with SetStatus and another reads
 * with GetStatus, both under one lock.
 */
namespace draleLia.iDebugger32{
    // 进度条参数
    internal class ProgressStatus
    {
        internal void SetStatus(string cur_title,int cur_percent)
        {
            lock(status_lock)
            {
                title = cur_title;
                percent = cur_percent;
            }
        }
        internal void GetStatus(ref string cur_title,ref int cur_percent)
        {
            // Both values are copied under the lock that SetStatus takes, so a reader gets a title
            // and percent from the same update.
            lock(status_lock)
            {
                cur_title = title;
                cur_percent = percent;
            }
        }
        private string title = "";
        private int percent = 0;
        private object status_lock = new object();
    }

}
