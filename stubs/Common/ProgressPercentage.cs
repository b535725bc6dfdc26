// Stand-in for the CMS common library's progress counter (QuaraNo.Common): reports a whole percentage each time it changes.
using System;

namespace QuaraNo.Common
{
    public class ProgressPercentage
    {
        public Action<int> OnUpdate;

        private int max;
        private int last = -1;

        public ProgressPercentage()
        {
        }

        public ProgressPercentage(int max)
        {
            this.max = max;
        }

        public void SetMax(int max)
        {
            this.max = max;
        }

        public void SetValue(int value)
        {
            int percentage = max > 0 ? (int)Math.Clamp(value * 100L / max, 0, 100) : 100;
            if (percentage != last)
            {
                last = percentage;
                OnUpdate?.Invoke(percentage);
            }
        }
    }
}
