// Stand-in for the CMS framework's key-value store (QuaraNo.Cms.Common.CmsKeyValueStoreHelper): text values by key in table cms_key_value.
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Common
{
    [EntityTable(TableName = "cms_key_value")]
    public class CmsKeyValueFields : EntityFieldsBase<CmsKeyValueFields>
    {
        static CmsKeyValueFields()
        {
            InitFields();
        }

        [EntityFieldDescription(Name = "key", PrimaryKey = true, FieldType = typeof(string), Length = 255, Null = false)]
        public static EntityField Key { get; private set; }

        [EntityFieldDescription(Name = "value", FieldType = typeof(string), Length = 16777215)]
        public static EntityField Value { get; private set; }
    }

    public class CmsKeyValueEntity : EntityBase
    {
        public CmsKeyValueEntity() : base(CmsKeyValueFields.Table)
        { }

        public string Key
        {
            get { return GetValue<string>(CmsKeyValueFields.Key.Field); }
            set { this[CmsKeyValueFields.Key.Field] = value; }
        }

        public string Value
        {
            get { return GetValue<string>(CmsKeyValueFields.Value.Field); }
            set { this[CmsKeyValueFields.Value.Field] = value; }
        }
    }

    public class CmsKeyValueStoreHelper
    {
        /// <summary>The stored value, or null when the key was never set.</summary>
        public string Get(string key)
        {
            using var entityHelper = EntityHelper.Create();
            return entityHelper.FetchEntity<CmsKeyValueEntity>(CmsKeyValueFields.Key == key)?.Value;
        }

        /// <summary>Stores the value under the key, in the helper's transaction when it has one.</summary>
        public void Set(EntityHelper entityHelper, string key, string value)
        {
            var entity = entityHelper.FetchEntity<CmsKeyValueEntity>(CmsKeyValueFields.Key == key) ?? new CmsKeyValueEntity { Key = key };
            entity.Value = value;
            entity.Save(entityHelper);
        }
    }
}
