/*
 * Lists the ways a site navigation attempt can end, including success.
 */
namespace DalroLia.Core.Web;

public enum SiteNavigationKind { Success, Canceled, Offline, NotFound, AccessDenied, HttpError, Failed }
