/*
 * Holds one message body as a settable string.
 */
namespace QuaraNo.Cms.Mailing;

public class Message
{
    public string MessageBody { get; set; }
}
