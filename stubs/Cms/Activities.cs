// Stand-in for the CMS framework's activity log and mutation tracking (QuaraNo.Cms.Activities, QuaraNo.Cms.TrackMutations).
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Activities
{
    public interface iActivity
    {
        uint? Id { get; }
    }

    /// <summary>
    /// Names the activity type under which its rows are stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityLabelAttribute : Attribute
    {
        public string Label { get; }

        public ActivityLabelAttribute(string label)
        {
            Label = label;
        }
    }

    public interface ICmsActivitiesService
    {
        T FetchById<T>(EntityHelper entityHelper, uint? id) where T : ActivityBase<T>;
    }
}

namespace QuaraNo.Cms.Common
{
    public enum TypeOfMutation
    {
        Update,
        Delete
    }
}

namespace QuaraNo.Cms.TrackMutations
{
    public class MutationLoggerHelper
    {
    }
}
