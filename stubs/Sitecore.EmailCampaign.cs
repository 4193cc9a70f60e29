// Stand-in for Sitecore's E-mail Campaign Manager module (Sitecore.EmailCampaign): only what the post step and the installer's part call.
using System;
using System.Collections.Generic;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Security.AccessControl;
using Sitecore.Security.Accounts;

namespace Sitecore.Modules.EmailCampaign
{
  public static class Constants
  {
    public const string SitecoreClientUsersRole = @"sitecore\Sitecore Client Users";
    public const string ActivityViewerPath = "/sitecore/content/Applications/E-mail Campaign/Activity Viewer";
    public const string DashboardStartMenuPath = "/sitecore/content/Documents and settings/All users/Start menu";
    public const string UserReportsRibbonChankPath = "/sitecore/content/Applications/E-mail Campaign/Ribbons/User Reports";

    public static class DatabaseKeys
    {
      public const string Core = "core";
    }
  }

  public static class GlobalSettings
  {
    public static string DefaultRootPosition => Util.GetContentDb().GetItem("{8622D1A9-A01B-4F56-9202-274AB97F5128}")["Default Content Position"];
  }

  public static class Util
  {
    public static Database GetContentDb() => Database.GetDatabase("master");

    public static void AssertNotNull(object value)
    {
      if (value == null)
      {
        throw new ArgumentNullException(nameof(value));
      }
    }
  }
}

namespace Sitecore.Modules.EmailCampaign.Core
{
  public static class ItemUtilExt
  {
    public static Item GetContentDbItem(string id) => Util.GetContentDb().GetItem(id);
    public static Item GetContentDbItem(ID id) => Util.GetContentDb().GetItem(id);
  }

  public static class Logging
  {
    public static void LogError(Exception exception) => Console.Error.WriteLine("ERROR " + exception.Message);
  }

  public class SecurityRightsDto
  {
    public readonly Item Item;
    public readonly List<Role> Roles;
    public readonly List<AccessRight> AccessRights;
    public readonly bool UseInheritance;

    public SecurityRightsDto(Item item, List<Role> roles, List<AccessRight> accessRights, bool useInheritance)
    {
      Item = item;
      Roles = roles;
      AccessRights = accessRights;
      UseInheritance = useInheritance;
    }
  }

  public class SecurityRights
  {
    public Role GetUsersRole() => GetRole(@"sitecore\ECM Users");
    public Role GetAdvancedUsersRole() => GetRole(@"sitecore\ECM Advanced Users");

    /// <summary>
    /// This stub only appends each role and right pair as text to the item's AccessRules list,
    /// adding " inherited" when UseInheritance is set; ECM's SecurityRights grants actual Sitecore
    /// access rules on the item.
    /// </summary>
    public void AddAccessPermission(SecurityRightsDto rights)
    {
      foreach (var role in rights.Roles)
      {
        foreach (var accessRight in rights.AccessRights)
        {
          rights.Item?.AccessRules.Add(role.Name + " " + accessRight.Name + (rights.UseInheritance ? " inherited" : String.Empty));
        }
      }
    }

    private static Role GetRole(string roleName) => Role.Exists(roleName) ? Role.FromName(roleName) : null;
  }

  public class TranslationPostAction
  {
    public void RunPostStep() => Console.WriteLine("ECM translation post step ran (stand-in: nothing imported)");
  }
}
