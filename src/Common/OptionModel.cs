/*
 * Pairs an identifier of any type T with a text label.
 */
namespace QuaraNo.Cms.Mailing.Common;

public class OptionModel<T>
{
    public T? Id { get; set; }
    public string? Label { get; set; }
}
