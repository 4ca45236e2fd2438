/*
 * Accumulates elapsed wall-clock time per tag between Start and End calls, and counts completed
 * intervals. GetResult lists every tag with its total in milliseconds and its count.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    public class TimeManage
    {
        private Dictionary<string, TimeInfo> status = new Dictionary<string, TimeInfo>();

        private class TimeInfo
        {
            public TimeInfo(long curr)
            {
                last = curr;
                sum = 0;
            }
            public void Start(long curr)
            {
                this.last = curr;
            }
            public void End(long curr)
            {
                // Measured from the last Start or End, so two End calls in a row add the time
                // between them.
                sum += (curr - last);
                this.last = curr;
                count++;
            }
            public long last;
            public long sum;
            public long count;
        }

        public void Start(string tag)
        {
            if (!status.ContainsKey(tag))
            {
                status[tag] = new TimeInfo(DateTime.Now.Ticks);
            }
            else
            {
                status[tag].Start(DateTime.Now.Ticks);
            }
        }

        public void End(string tag)
        {
            // End for a tag that was never started is ignored.
            if (status.ContainsKey(tag))
            {
                status[tag].End(DateTime.Now.Ticks);
            }
        }

        public string GetResult()
        {
            string res = "";
            foreach (string tag in status.Keys)
            {
                // Ticks are 100 ns, so dividing by 10000 gives whole milliseconds: a sum of
                // 25,000,000 ticks over 4 intervals prints "tag:2500(4)".
                res += tag + ":" + Convert.ToString(status[tag].sum / 10000) + "(" + status[tag].count.ToString() + ")" + "\n";
            }
            return res;
        }
    }
}
