// Stand-in for the CMS framework's activity log and mutation tracking (QuaraNo.Cms.Activities, QuaraNo.Cms.TrackMutations).
using System;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Entities;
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

    public abstract class ActivityBase<T> : iActivity where T : ActivityBase<T>
    {
        public uint? Id { get; set; }
        public int? Progress { get; set; }
        public string Error { get; set; }
        public AccountEntity Account { get; set; }
        public uint? FkRefProp { get; set; }

        public bool Save(CmsRequestContext requestContext)
        {
            throw new NotImplementedException("issue 5");
        }

        public bool Save(EntityHelper entityHelper, CmsRequestContext requestContext)
        {
            throw new NotImplementedException("issue 5");
        }
    }

    public interface ICmsActivitiesService
    {
        T FetchById<T>(EntityHelper entityHelper, uint? id) where T : ActivityBase<T>;
    }

    public class CmsActivitiesService : ICmsActivitiesService
    {
        public T FetchById<T>(EntityHelper entityHelper, uint? id) where T : ActivityBase<T>
        {
            throw new NotImplementedException("issue 5");
        }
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
    using QuaraNo.Cms.Common;

    public class MutationLoggerHelper
    {
    }

    public class DefaultMutationHandler<T>
    {
        public readonly MutationLoggerHelper LoggerHelper;
        public readonly IServiceScopeFactory ServiceScopeFactory;

        public DefaultMutationHandler(MutationLoggerHelper loggerHelper, IServiceScopeFactory serviceScopeFactory)
        {
            LoggerHelper = loggerHelper;
            ServiceScopeFactory = serviceScopeFactory;
        }

        public void AddMutation(CmsRequestContext requestContext, EntityHelper entityHelper, uint id, TypeOfMutation type)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
