/*
 * Counts the bytes sent or received for one client, keeping a running total and turning the bytes
 * into a rate over the time since the last rate reading.
 */
using System;

namespace Collabo
{
    public class NetStats
    {
        public long TotalBytesTransfered { get; private set; } = 0;
        public bool NewValues { get; private set; } = false;
        private int m_currentBytesTransfered;
        private int m_lastBytesPerSecond;
        private DateTime m_startTime = DateTime.Now;
        public void AddBytes(int number)
        {
            m_currentBytesTransfered += number;
            TotalBytesTransfered += number;
        }

        public void Reset()
        {
            m_currentBytesTransfered = 0;
            TotalBytesTransfered = 0;
            m_startTime = DateTime.Now;
        }

        public int GetBytesPerSecond()
        {
            DateTime current = DateTime.Now;
            TimeSpan diff = current - m_startTime;

            // A new rate is taken only after more than a second has passed; for example, 3000
            // bytes over 1.5 s gives 2000. Calls within the second return the previous value and
            // set NewValues to false.
            if(diff.TotalSeconds > 1.0)
            {
                m_lastBytesPerSecond = (int)(m_currentBytesTransfered / diff.TotalSeconds);
                m_currentBytesTransfered = 0;
                m_startTime = current;
                NewValues = true;
            }
            else
            {
                NewValues = false;
            }

            return m_lastBytesPerSecond;
        }

        public static string GetRate(int bytesPerSecond)
        {
            // Uses decimal units on bits: 2000 bytes/s is 16000 bits, shown as 16.00 KBit/s, while
            // 100 bytes/s stays 800 Bits/s.
            int bits = bytesPerSecond * 8;

            if (bits > 1000)
            {
                if(bits > 1000000)
                {
                    return string.Format("{0:0.00} MBit/s", bits / 1000000.0);
                }
                return string.Format("{0:0.00} KBit/s", bits / 1000.0);
            }

            return string.Format("{0} Bits/s", bits);
        }

        /// <summary>
        /// Calls GetBytesPerSecond, so it also restarts the window.
        /// </summary>
        public string GetRate()
        {
            return GetRate(GetBytesPerSecond());
        }


    }
}
