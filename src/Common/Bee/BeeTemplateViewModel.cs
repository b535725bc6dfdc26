namespace QuaraNo.Cms.Mailing.Common.Bee
{
    /// <summary>
    /// View variant of the Bee template model with no extra fields.
    /// </summary>
    public class BeeTemplateViewModel : BeeTemplateModel
    {
    }
}
