/*
 * Activity labelled SendMailing that holds nullable Total, Send, Failed and Handled counters and
 * the FkMailing id.
 */
using System;
using QuaraNo.Cms.Activities;

namespace QuaraNo.Cms.Mailing;

[ActivityLabel("SendMailing")]
public class SendMailingActivity : ActivityBase<SendMailingActivity>
{
    public Int32? Total { get; set; }
    public Int32? Send { get; set; }
    public Int32? Failed { get; set; }
    public Int32? Handled { get; set; }
    public UInt32? FkMailing { get; set; }
}
