/*
 * Holds the application-relative Razor view paths of the mailing module as string constants. Page
 * views sit directly in ~/Mailing/Views/CmsMailing, form partials in its Forms subfolder and the
 * BBCode mailing layout in Template.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Cms.Validation;


namespace QuaraNo.Cms.Mailing
{


    /// <summary>
    /// Holds only constants, so callers read its members through the class name and never need an
    /// instance.
    /// </summary>
    public class CmsMailingViews
    {
        /// <summary>
        /// The leading ~ marks a path relative to the application root, the form MVC view lookup
        /// accepts.
        /// </summary>
        public const string Confirm = "~/Mailing/Views/CmsMailing/Confirm.cshtml";
        public const string Mailing = "~/Mailing/Views/CmsMailing/Mailing.cshtml";
     
        public const string MailingList = "~/Mailing/Views/CmsMailing/MailingList.cshtml";

        public const string ImportMailingFile = "~/Mailing/Views/CmsMailing/ImportMailingFile.cshtml";
        /// <summary>
        /// Same file name as ImportMailingFile but in the Forms folder, so the two constants point
        /// to different views.
        /// </summary>
        public const string ImportMailingFileForm = "~/Mailing/Views/CmsMailing/Forms/ImportMailingFile.cshtml";

        public const string MessageOverview = "~/Mailing/Views/CmsMailing/MessageOverview.cshtml";
        public const string MailingMembers = "~/Mailing/Views/CmsMailing/MailingMembers.cshtml";

        public const string TemplateBBCodeMailing = "~/Mailing/Views/CmsMailing/Template/BBCodeMailing.cshtml";

        public const string MailingMemberFilter = "~/Mailing/Views/CmsMailing/Forms/MailingMemberFilter.cshtml";
        public const string MailingListTabs = "~/Mailing/Views/CmsMailing/Forms/MailingListTabs.cshtml";
        public const string MailingListDetails = "~/Mailing/Views/CmsMailing/Forms/MailingListDetails.cshtml";
        public const string MailingListMembersFilter = "~/Mailing/Views/CmsMailing/Forms/MailingListMembersFilter.cshtml";
        public const string MailingListMembers = "~/Mailing/Views/CmsMailing/Forms/MailingListMembers.cshtml";
        public const string MailingListMemberDetailsTabs = "~/Mailing/Views/CmsMailing/Forms/MailingListMemberDetailsTabs.cshtml";
        public const string MailingListMemberDetails = "~/Mailing/Views/CmsMailing/Forms/MailingListMemberDetails.cshtml";
        /// <summary>
        /// The file is named MailingListMemberDetailLogs, not DetailsLog like the constant, so look
        /// the view up by the path string.
        /// </summary>
        public const string MailingListMemberDetailsLog = "~/Mailing/Views/CmsMailing/Forms/MailingListMemberDetailLogs.cshtml";
        public const string MailingListApi = "~/Mailing/Views/CmsMailing/Forms/MailingListApi.cshtml";
        public const string MailingListApiNew = "~/Mailing/Views/CmsMailing/Forms/MailingListApiNew.cshtml";
        public const string MailingMember = "~/Mailing/Views/CmsMailing/Forms/MailingMember.cshtml";

        /// <summary>
        /// Bee template views: the list page sits here, and its filter and details forms sit in
        /// Forms.
        /// </summary>
        public const string BeeTemplates = "~/Mailing/Views/CmsMailing/Bee.cshtml";
        public const string BeeTemplateFilter = "~/Mailing/Views/CmsMailing/Forms/BeeTemplateFilter.cshtml";

        public const string BeeDetails = "~/Mailing/Views/CmsMailing/Forms/BeeDetails.cshtml";


    }

}
