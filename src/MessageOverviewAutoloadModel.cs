/*
 * Pager model for message overviews, where Id filters by template.
 */
namespace QuaraNo.Cms.Mailing
{
  public class MessageOverviewAutoloadModel : AutoloadModel
  {
    public uint? Id { get; set; }
  }
}
