using System;
using System.Text;

namespace taldalio.data
{
    // Each item needs to record the destination and number of attempts to deliver
    public class DeliveryItem : IDeliveryItem
    {
        public int RecNo { get; set; } // Record number in the DeliveryQueue table
        public string FromAddress { get; set; } = string.Empty;
        public string ToAddress { get; set; } = string.Empty;
        public DateTime NextAttemptTime { get; set; }
        public int Attempts { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string History { get; set; } = string.Empty; // History of delivery attempts
        public bool IsMailbagDelivery { get; set; } = false; // If true, the email is being delivered to a MailBag server
        public string MailbagServer { get; set; } = string.Empty; // MailBag server address, if IsMailbagDelivery is true
        /// <summary>
        /// Only meaningful when IsMailbagDelivery is true; otherwise MailbagServer and MailbagPort
        /// are ignored by the shape of this record.
        /// </summary>
        public int MailbagPort { get; set; } = 25; // Default SMTP port, can be changed if needed

        /// <summary>
        /// Prepares a string version of this object. Used for logging and debugging purposes.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // One key=value pair per line. DateTime uses the current culture's format, and the
            // addresses appear in clear text in logs.
            var sb = new StringBuilder();
            sb.AppendLine($"RecNo={RecNo}");
            sb.AppendLine($"NextAttemptTime={NextAttemptTime}");
            sb.AppendLine($"Attempts={Attempts}");
            sb.AppendLine($"ToAddress={ToAddress}");
            sb.AppendLine($"FromAddress={FromAddress}");
            sb.AppendLine($"FileName={FileName}");
            sb.AppendLine($"History={History}");
            sb.AppendLine($"IsMailbagDelivery={IsMailbagDelivery}");
            sb.AppendLine($"MailbagServer={MailbagServer}");
            sb.AppendLine($"MailbagPort={MailbagPort}");
            return sb.ToString();
        }
    }
}
