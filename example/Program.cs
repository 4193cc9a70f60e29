// The start: does the part of Sitecore's package installer, lays out a site with ECM installed and runs the post step.
using System;
using System.IO;
using System.Linq;
using System.Web.Security;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using Sitecore.Support.Modules.EmailCampaign.Core;

namespace Example
{
  public static class Program
  {
    public const string SettingsId = "{8622D1A9-A01B-4F56-9202-274AB97F5128}";
    public const string RootListId = "{684CAA9A-FBD3-4FFB-891E-042E56B4E09C}";
    public const string RootListField = "{9E4027B2-0360-4B48-B665-FC51E55FC766}";
    public const string SecurityId = "{45300A88-AF64-46AD-97EF-A44175880405}";
    public const string Rules = "/sitecore/system/Settings/Rules/";

    /// <summary>
    /// Builds a fresh site for one run: a folder (a new GUID-named folder under the temp path when
    /// none is given), then master and core databases holding just the items the post step reads or
    /// changes, and then a role list reset to four roles. Database.Create replaces any database of
    /// the same name, so a repeated call, as each test makes, drops the earlier items.
    /// </summary>
    public static void LayOutSite(string siteFolder = null)
    {
      siteFolder = siteFolder ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      Directory.CreateDirectory(Path.Combine(siteFolder, "bin"));
      // The post step must end up with bin/ChilkatDotNet2.dll holding one of these two texts,
      // chosen by process bitness, as Main prints and the tests check.
      File.WriteAllText(Path.Combine(siteFolder, "bin/ChilkatDotNet2.x64"), "Chilkat x64");
      File.WriteAllText(Path.Combine(siteFolder, "bin/ChilkatDotNet2.x32"), "Chilkat x32");
      // Relative paths such as bin/ChilkatDotNet2.dll, and FileUtil.MapPath, resolve against the
      // current directory, so it must point at the site folder.
      Environment.CurrentDirectory = siteFolder;

      var master = Database.Create("master");
      // The content root gets the fixed ItemIDs.ContentRoot ID, which is the value Default Content
      // Position falls back to when home is missing.
      master.CreateItem("/sitecore/content", ItemIDs.ContentRoot);
      var home = master.CreateItem("/sitecore/content/home");
      var ecm = "/sitecore/system/Modules/E-mail Campaign Manager/";
      // The setting starts out naming an ID that no item created here has, and after the post step
      // it is expected to hold home's ID.
      master.CreateItem(ecm + "Settings", new ID(SettingsId))["Default Content Position"] = "{0BAD0BAD-0000-4000-8000-000000000001}";
      // A pipe-separated list of home's ID and an ID of no item; only home's ID is expected to
      // remain, so "{home}|{other}" becomes "{home}".
      master.CreateItem(ecm + "Root List", new ID(RootListId))[RootListField] = home.ID + "|{0BAD0BAD-0000-4000-8000-000000000002}";
      master.CreateItem(ecm + "Security", new ID(SecurityId));
      foreach (var path in new[] { "/sitecore/system/Workflows/Analytics Workflow", "/sitecore/layout/Layouts/Design Importer",
        "/sitecore/layout/Sublayouts/Design Importer", "/sitecore/templates/Design Importer", "/sitecore/system/Settings/Design Importer/History",
        Rules + "Definitions/Elements", Rules + "Definitions/Tags", Rules + "Common/Actions/Send Email", Rules + "Definitions/Obsolete/Common/Actions/Send Email",
        "/sitecore/templates/Branches/System/Rules/Taxonomy/Element Folder/Tags/Default", "/sitecore/templates/Branches/System/Rules/Taxonomy/Tag" })
      {
        master.CreateItem(path);
      }

      var core = Database.Create("core");
      foreach (var path in new[] { "/sitecore/content/Applications/Security/Edit User", Constants.ActivityViewerPath, Constants.DashboardStartMenuPath + "/Left/Executive Dashboard",
        Constants.UserReportsRibbonChankPath, "/sitecore/content/Applications/Analytics/Engagement Automation Designer", "/sitecore/content/Applications/Analytics/Engagement Automation Monitor" })
      {
        core.CreateItem(path);
      }

      // Old roles are dropped first so that a repeated call ends with just these four, even when
      // the role store outlives one call.
      foreach (var role in Roles.GetAllRoles())
      {
        Roles.DeleteRole(role);
      }
      foreach (var role in new[] { @"sitecore\ECM Users", @"sitecore\ECM Advanced Users", Constants.SitecoreClientUsersRole, @"sitecore\Sitecore Client Authoring" })
      {
        Roles.CreateRole(role);
      }
      User.Create(@"sitecore\admin");
      // Removed so that the Emailcampaign domain exists afterwards only if the post step adds it.
      DomainManager.RemoveDomain("Emailcampaign");
    }

    public static void Main(string[] args)
    {
      LayOutSite(args.FirstOrDefault());
      var master = Database.GetDatabase("master");
      // Fetched before the post step, which moves it, so that FullPath later shows where this same
      // item went.
      var sendEmail = master.GetItem(Rules + "Common/Actions/Send Email");

      new InstallationPostAction().RunPostStep();

      Console.WriteLine("Default root position: " + GlobalSettings.DefaultRootPosition + " (home: " + master.GetItem("/sitecore/content/home").ID + ")");
      Console.WriteLine("Root list: " + master.GetItem(RootListId)[RootListField]);
      Console.WriteLine("Security key: " + master.GetItem(SecurityId)["Security Key"]);
      Console.WriteLine("Domain Emailcampaign: " + (DomainManager.GetDomain("Emailcampaign") != null) + "; role Emailcampaign\\Common Opt Out: " + Role.Exists(@"Emailcampaign\Common Opt Out"));
      foreach (var role in new[] { @"sitecore\ECM Users", @"sitecore\ECM Advanced Users" })
      {
        Console.WriteLine(role + " is a member of: " + String.Join(", ", Roles.GetRolesForUser(role)));
      }
      PrintRights(master.GetItem("/sitecore"));
      PrintRights(Database.GetDatabase("core").GetItem("/sitecore"));
      Console.WriteLine("bin/ChilkatDotNet2.dll: " + File.ReadAllText("bin/ChilkatDotNet2.dll") + " (IntPtr.Size " + IntPtr.Size + ")");
      Console.WriteLine("Send Email action: " + FullPath(sendEmail));
      var tag = master.GetItem(Rules + "Definitions/Tags/E-mail Campaign Manager");
      Console.WriteLine("Tags/Default names: " + master.GetItem(Rules + "Definitions/Elements/E-mail Campaign Manager/Tags/Default")?["Tags"] + " (new tag: " + tag?.ID + ")");
    }

    /// <summary>
    /// Walks the tree depth first and prints only the items that carry at least one access rule.
    /// </summary>
    private static void PrintRights(Item item)
    {
      if (item.AccessRules.Any())
      {
        Console.WriteLine("Rights on " + FullPath(item) + ": " + String.Join(", ", item.AccessRules));
      }
      foreach (var child in item.Children)
      {
        PrintRights(child);
      }
    }

    private static string FullPath(Item item)
    {
      // The database's root item has no parent and adds nothing, so every path begins with a
      // slash: home under content under sitecore gives "/sitecore/content/home", and the root
      // itself gives an empty string.
      return item.Parent == null ? String.Empty : FullPath(item.Parent) + "/" + item.Name;
    }
  }
}
