/*
 * Runs a sequence of one-off setup steps after installation, driven by RunPostStep. The steps
 * repair the content-root settings, seed a random security key and create a domain and an opt-out
 * role. They grant item and workflow rights to the module's user roles, import translations, copy
 * in the Chilkat DLL that matches the process bitness, and move the Send Email rule action. Most
 * steps run under SecurityDisabler so item edits ignore the current user's rights. The granting
 * steps share one path: item paths are resolved through GetAccessItems, and AddAccess hands each
 * item with its roles and rights to SecurityRights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Security;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.IO;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Modules.EmailCampaign.Core;
using Sitecore.Security.Accounts;
using Sitecore.Security.AccessControl;
using Sitecore.Security.Domains;
using Sitecore.SecurityModel;

namespace Sitecore.Support.Modules.EmailCampaign.Core
{
  [System.Serializable]
  public class InstallationPostAction
  {
    /// <summary>
    /// Delimiter of the multi-value root list field rewritten by ClearRootList.
    /// </summary>
    private const Char Separator = '|';

    #region Private Logic
    
    /// <summary>
    /// Runs the domain creation as sitecore\admin when that account exists, and otherwise under
    /// whatever context is current; the switcher is disposed at the end of the using block, which
    /// restores the previous user.
    /// </summary>
    private void AddCommonDomain()
    {
      if (User.Exists(@"sitecore\admin"))
      {
        using (new UserSwitcher(@"sitecore\admin", true/*deactivate with Dispose method*/))
        {
          AddCommonDomainCore();
        }
      }
      else
      {
        AddCommonDomainCore();
      }
    }

    /// <summary>
    /// Adds the domain only when the lookup returns null, so a repeated install does not try to add
    /// it twice.
    /// </summary>
    private void AddCommonDomainCore()
    {
      if (DomainManager.GetDomain("Emailcampaign") == null)
      {
        DomainManager.AddDomain("Emailcampaign");
      }
    }

    /// <summary>
    /// The role belongs to the Emailcampaign domain, which is why RunPostStep calls AddCommonDomain
    /// first.
    /// </summary>
    private void AddCommonOptOutRole()
    {
      if (!Role.Exists(@"Emailcampaign\Common Opt Out"))
      {
        Roles.CreateRole(@"Emailcampaign\Common Opt Out");
      }
    }

    /// <summary>
    /// Nests every given role inside both Sitecore client roles, so members of the module roles
    /// inherit client access; AddAccessRights calls it only when roles-in-roles is supported.
    /// </summary>
    public void AddToSitecoreRoles(List<Role> roles)
    {
      List<Role> sitecoreRoles = new List<Role> { Role.FromName(Constants.SitecoreClientUsersRole), Role.FromName(@"sitecore\Sitecore Client Authoring") };
      foreach (var role in roles)
      {
        RolesInRolesManager.AddRoleToRoles(role, sitecoreRoles);
      }
    }

    private void AddAccess(List<Role> roles, IEnumerable<Item> items, AccessRight accessRight, bool useInheritance = false)
    {
      AddAccess(roles, items, new List<AccessRight>() { accessRight }, useInheritance);
    }

    /// <summary>
    /// Builds a random 35-character key from a cryptographic generator and embeds two placeholder
    /// tokens in it; the result is 35 + 12 + 6 = 53 characters long.
    /// </summary>
    private string GenerateSecureString()
    {
      string secureString = String.Empty;

      using (var rng = new RNGCryptoServiceProvider())
      {
        var buffer = new byte[1];
        for (int i = 0; i < 35; i++)
        {
          // Bytes of 232 or more are redrawn because 232 = 4 × 58, so each remainder mod 58 stays
          // equally likely; a byte of 70 gives 70 % 58 + 65 = 77, which is 'M', and output spans
          // 'A' through 'z'.
          do
          {
            rng.GetBytes(buffer);
          }
          while (buffer[0] >= 232);
          secureString += (char)(buffer[0] % 58 + 65);
        }
      }
      // The second index counts on the already-lengthened string, so "$date$" lands at position 30
      // of the 47-character intermediate value.
      return secureString.Insert(10, "$subscriber$").Insert(30, "$date$");
    }

    private void ModifySecurityKey()
    {
      using (new SecurityDisabler())
      {
        // A failure is only logged, so the install continues with the following steps; an existing
        // non-empty key is never overwritten.
        try
        {
          Item settingItem = ItemUtilExt.GetContentDbItem("{45300A88-AF64-46AD-97EF-A44175880405}");
          Util.AssertNotNull(settingItem);

          if (String.IsNullOrEmpty(settingItem["Security Key"]))
          {
            settingItem.Editing.BeginEdit();
            settingItem["Security Key"] = GenerateSecureString();
            settingItem.Editing.EndEdit();
          }
        }
        catch (Exception ex)
        {
          Logging.LogError(ex);
        }
      }
    }

    /// <summary>
    /// Each item gets its own SecurityRightsDto holding the full role and right lists, and the
    /// useInheritance flag passes through unchanged.
    /// </summary>
    private void AddAccess(List<Role> roles, IEnumerable<Item> items, List<AccessRight> accessRights, bool useInheritance = false)
    {
      var securityRights = new SecurityRights();
      foreach (var item in items)
      {
        securityRights.AddAccessPermission(new SecurityRightsDto(item, roles, accessRights, useInheritance));
      }
    }

    /// <summary>
    /// When the configured default root does not resolve, this stores the ID of the home item in
    /// the setting item, or the ID of the content root when home is absent. It does nothing if
    /// neither is found or if the found root already matches the setting.
    /// </summary>
    private void CorrectDefaultRootPosition()
    {
      using (new SecurityDisabler())
      {
        if (ItemUtilExt.GetContentDbItem(GlobalSettings.DefaultRootPosition) == null)
        {
          Item originalRoot = Util.GetContentDb().GetItem("/sitecore/content/home") ?? ItemUtilExt.GetContentDbItem(ItemIDs.ContentRoot);

          if (originalRoot == null || originalRoot.ID.ToString() == GlobalSettings.DefaultRootPosition)
          {
            return;
          }

          Item wrongRootItem = ItemUtilExt.GetContentDbItem("{8622D1A9-A01B-4F56-9202-274AB97F5128}");
          wrongRootItem.Editing.BeginEdit();
          wrongRootItem["Default Content Position"] = originalRoot.ID.ToString();
          wrongRootItem.Editing.EndEdit();
        }
      }
    }

    private void ImportTranslations()
    {
      var translationAction = new TranslationPostAction();
      translationAction.RunPostStep();
    }

    /// <summary>
    /// Drops entries from the pipe-separated root list that no longer resolve to items; for example
    /// "A|B|C" with B deleted becomes "A|C".
    /// </summary>
    private void ClearRootList()
    {
      using (new SecurityDisabler())
      {
        var root = ItemUtilExt.GetContentDbItem("{684CAA9A-FBD3-4FFB-891E-042E56B4E09C}");

        if (root != null)
        {
          string validRoots = String.Empty;
          var validRootsArray = root["{9E4027B2-0360-4B48-B665-FC51E55FC766}"].Split(Separator);

          foreach (var rootItem in validRootsArray)
          {
            if (ItemUtilExt.GetContentDbItem(rootItem) != null)
            {
              validRoots += rootItem + Separator;
            }
          }

          root.Editing.BeginEdit();
          // Each kept entry was appended with a trailing separator, so the final one is trimmed
          // before saving.
          root["{9E4027B2-0360-4B48-B665-FC51E55FC766}"] = validRoots.TrimEnd(Separator);
          root.Editing.EndEdit();
        }
      }
    }

    private IEnumerable<Item> GetAccessItems()
    {
      // Method used to configure access to installed interface elements
      var userPaths = new List<string>
      {
        "/sitecore",
        "/sitecore/content/Applications/Security/Edit User",
        Constants.ActivityViewerPath,
        Constants.DashboardStartMenuPath + "/Left/Executive Dashboard",
        Constants.UserReportsRibbonChankPath
      };
      return GetAccessItems(Constants.DatabaseKeys.Core, userPaths);
    }

    private IEnumerable<Item> GetWorkflowAccessItems()
    {
      var workflowPaths = new List<string>
      {
        "/sitecore/system/Workflows/Analytics Workflow"
      };
      return GetAccessItems("master", workflowPaths);
    }

    /// <summary>
    /// Gets the advanced access items.
    /// </summary>
    /// <returns></returns>
    private IEnumerable<Item> GetAdvancedAccessItems()
    {
      // Method used to configure access to installed interface elements
      var userPaths = new List<string>
      {
        "/sitecore/content/Applications/Analytics/Engagement Automation Designer",
        "/sitecore/content/Applications/Analytics/Engagement Automation Monitor"
      };
      return GetAccessItems("core", userPaths);
    }

    /// <summary>
    /// Returns one entry per path, in path order, with no filtering. ToList materializes the lookup
    /// once, so AddAccessRights can reuse the same workflow items for two grants without querying
    /// again.
    /// </summary>
    private IEnumerable<Item> GetAccessItems(string databaseKey, IEnumerable<string> itemPaths)
    {
      Assert.ArgumentNotNullOrEmpty(databaseKey, "databaseKey");

      var database = Database.GetDatabase(databaseKey);
      return itemPaths.Select(database.GetItem).ToList();
    }
    #endregion

    /// <summary>
    /// Adds the access rights for UsersRole role.
    /// </summary>
    protected void AddAccessRights()
    {
      using (new SecurityDisabler())
      {
        var securityRights = new SecurityRights();
        Role usersRole = securityRights.GetUsersRole();
        Role advancedUsersRole = securityRights.GetAdvancedUsersRole();

        // Nothing is granted unless both roles are found, because every grant below needs both
        // roles or only the advanced role.
        if (usersRole != null && advancedUsersRole != null)
        {
          List<Role> roles = new List<Role>() { usersRole, advancedUsersRole };
          AddDesignImporterRights(roles);

          AddAccess(roles, GetAccessItems(), AccessRight.ItemRead);

          List<Role> advancedUserRole = new List<Role>() { advancedUsersRole };
          AddAccess(advancedUserRole, GetAdvancedAccessItems(), AccessRight.ItemRead);


          var workflowItems = GetWorkflowAccessItems();

          // The workflow rights are applied with inheritance enabled, unlike the read grants
          // above.
          AddAccess(roles, workflowItems, AccessRight.WorkflowStateWrite, true);
          AddAccess(roles, workflowItems, AccessRight.WorkflowStateDelete, true);

          if (RolesInRolesManager.RolesInRolesSupported)
          {
            AddToSitecoreRoles(roles);
          }
        }
      }
    }

    /// <summary>
    /// Adds the Design Importer rights for each role.
    /// </summary>
    /// <param name="roles"></param>
    public void AddDesignImporterRights(List<Role> roles)
    {
      // Design Importer layouts, sublayouts and templates get full create, read, write and delete
      // rights, while the history folder gets only read and write rights.
      var items = GetAccessItems("master", new[]
      {
        "/sitecore/layout/Layouts/Design Importer", 
        "/sitecore/layout/Sublayouts/Design Importer",
        "/sitecore/templates/Design Importer" 
      });
      var historyItems = GetAccessItems("master", new[]
      {
        "/sitecore/system/Settings/Design Importer/History"
      });

      AddAccess(roles, items,
        new List<AccessRight>()
        {
          AccessRight.ItemCreate,
          AccessRight.ItemRead,
          AccessRight.ItemWrite,
          AccessRight.ItemDelete
        });

      AddAccess(roles, historyItems,
        new List<AccessRight>()
        {
          AccessRight.ItemRead,
          AccessRight.ItemWrite
        });
    }

    /// <summary>
    /// Corrects the send e-mail action path.
    /// </summary>
    private void CorrectSendEmailActionPath()
    {
      using (new SecurityDisabler())
      {
        var master = Database.GetDatabase("master");
        var elements = master.GetItem("/sitecore/system/Settings/Rules/Definitions/Elements");
        var classicAction = master.GetItem("/sitecore/system/Settings/Rules/Common/Actions/Send Email");
        var obsoleteAction = master.GetItem("/sitecore/system/Settings/Rules/Definitions/Obsolete/Common/Actions/Send Email");
        var taxonomyElementFolderTemplate = (BranchItem)master.GetItem("/sitecore/templates/Branches/System/Rules/Taxonomy/Element Folder");
        var taxonomyElementTagTemplate = (BranchItem)master.GetItem("/sitecore/templates/Branches/System/Rules/Taxonomy/Tag");
        var tagsFolder = master.GetItem("/sitecore/system/Settings/Rules/Definitions/Tags");
        var tag = master.GetItem("/sitecore/system/Settings/Rules/Definitions/Tags/E-mail Campaign Manager");
        var folder = master.GetItem("/sitecore/system/Settings/Rules/Definitions/Elements/E-mail Campaign Manager");
        var action = classicAction ?? obsoleteAction;

        // The step runs only while the E-mail Campaign Manager element folder is absent, so a
        // second install leaves an already moved action alone; the action is taken from the
        // classic location first and from the obsolete one otherwise.
        if (elements != null &&
            action != null &&
            folder == null &&
            taxonomyElementFolderTemplate != null &&
            taxonomyElementTagTemplate != null &&
            tagsFolder != null)
        {
          if (tag == null)
          {
            tag = tagsFolder.Add("E-mail Campaign Manager", taxonomyElementTagTemplate);
          }

          // The folder is created from a branch, and the code relies on that branch to produce a
          // Tags/Default child whose Tags field is then pointed at the tag.
          folder = elements.Add("E-mail Campaign Manager", taxonomyElementFolderTemplate);
          var defaultElement = folder.Children["Tags"]
            .Children["Default"];
          defaultElement.Editing.BeginEdit();
          defaultElement["Tags"] = tag.ID.ToString();
          defaultElement.Editing.EndEdit();

          action.MoveTo(folder);
        }
      }
    }

    /// <summary>
    /// Chooses the correct Chilkat DLL.
    /// </summary>
    private void ChooseCorrectChilkatDll()
    {
      // An IntPtr size of 8 means a 64-bit process, so the x64 copy is chosen. The existing DLL is
      // deleted first because File.Copy without an overwrite flag throws when the destination
      // exists.
      var destinationFile = FileUtil.MapPath("/bin/ChilkatDotNet2.dll");
      var sourceFile = FileUtil.MapPath(IntPtr.Size == 8 ? "/bin/ChilkatDotNet2.x64" : "/bin/ChilkatDotNet2.x32");
       if(File.Exists(sourceFile))
       {
           if ( File.Exists( destinationFile ) ) {
               File.Delete( destinationFile );
           }
           File.Copy( sourceFile, destinationFile );
       }
    }
    private void ContentSearchManagerIndexesMethodInvoke(string methodName)
    {
      // Parses only the first character of the version string, and loads the content search
      // assembly from the directory of the executing assembly's code base.
      var contentSearchAssembly = Convert.ToInt32(About.Version.Substring(0, 1)) >= 7 ? Assembly.LoadFrom(new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + @"\Sitecore.ContentSearch.dll").LocalPath) : null;
      if (contentSearchAssembly != null)
      {
        var indexes = contentSearchAssembly.GetType("Sitecore.ContentSearch.ContentSearchManager").GetProperty("Indexes").GetValue(null) as IEnumerable<object>;
        if (indexes != null)
        {
          foreach (var index in indexes)
          {
            // Calls the named public parameterless method on each index that the static Indexes
            // property returns, resolving the method by reflection for each index.
            index.GetType().GetMethod(methodName).Invoke(index, null);
          }
        }
      }
    }
    #region IPostStep Members

    /// <summary>
    /// See <see cref="T:Sitecore.Install.Framework.IPostStep"/>.
    /// </summary>
    public void RunPostStep()
    {
      // Order matters: the domain must exist before the opt-out role in it is created, and the
      // security key is set before any later step can fail.
      CorrectDefaultRootPosition();
      ClearRootList();
      ModifySecurityKey();
      AddCommonDomain();
      AddCommonOptOutRole();
      AddAccessRights();
      ImportTranslations();
      ChooseCorrectChilkatDll();
      CorrectSendEmailActionPath();
    }
    #endregion
  }
}
