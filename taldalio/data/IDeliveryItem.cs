/*
 * Describes one queued delivery: its addresses, file name, record number, attempt count, history
 * and next attempt time, plus optional mailbag server and port fields.
 */
using System;

namespace taldalio.data;

public interface IDeliveryItem {
	public int Attempts { get; set; }
    public string History { get; set; }
    public string FileName { get; set; }
    public string ToAddress { get; set; }
    public string FromAddress { get; set; }
    public int RecNo { get; set; }
    public DateTime NextAttemptTime { get; set; }
    //--Mailbag
    public bool IsMailbagDelivery { get; set; }
    public string MailbagServer { get; set; }
    public int MailbagPort { get; set; }
}
