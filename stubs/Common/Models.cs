// Stand-in for the CMS common library's plain models (QuaraNo.Common): an id with a label, and HTTP status codes.
namespace QuaraNo.Common
{
    public class KeyValueModel<T>
    {
        public KeyValueModel()
        {
        }

        public KeyValueModel(T id, string label)
        {
            Id = id;
            Label = label;
        }

        public T Id { get; set; }

        public string Label { get; set; }
    }

    public enum HttpStatusCodes
    {
        BadRequest = 400,
        NotFound = 404
    }
}
