/*
 * Checks InstallationPostAction.RunPostStep against the site that Program.LayOutSite builds. xUnit
 * makes a new instance of the class for each test, so the constructor lays out a fresh folder,
 * fresh databases and a reset role list before every test. A test may change that layout first,
 * then runs the step and reads items, fields, access rules, roles, the domain list or the copied
 * dll to see what the step did.
 */
using System;
using System.IO;
using System.Web.Security;
using Example;
using Sitecore;
using Sitecore.Data;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using Sitecore.Support.Modules.EmailCampaign.Core;
using Xunit;

namespace Tests
{
  public class InstallationPostActionTests
  {
    /// <summary>
    /// Folder is the ECM elements folder under the rule definitions, where the Send Email action is
    /// expected to end up.
    /// </summary>
    private const string Users = @"sitecore\ECM Users", Advanced = @"sitecore\ECM Advanced Users", Folder = Program.Rules + "Definitions/Elements/E-mail Campaign Manager/";
    private readonly Database master, core;

    public InstallationPostActionTests()
    {
      Program.LayOutSite();
      master = Database.GetDatabase("master");
      core = Database.GetDatabase("core");
    }

    private static void RunPostStep() => new InstallationPostAction().RunPostStep();

    [Fact]
    public void DefaultRootPositionNamesHome()
    {
      RunPostStep();
      Assert.Equal(master.GetItem("/sitecore/content/home").ID.ToString(), GlobalSettings.DefaultRootPosition);
    }

    [Fact]
    public void DefaultRootPositionFallsBackToContentRootAndThenStays()
    {
      // With home deleted, the step falls back to the content root's ID. Once that value names an
      // existing item, a second run with home back leaves it as is.
      master.GetItem("/sitecore/content/home").Delete();
      RunPostStep();
      master.CreateItem("/sitecore/content/home");
      RunPostStep();
      Assert.Equal(ItemIDs.ContentRoot.ToString(), GlobalSettings.DefaultRootPosition);
    }

    [Fact]
    public void RootListKeepsOnlyExistingItems()
    {
      RunPostStep();
      Assert.Equal(master.GetItem("/sitecore/content/home").ID.ToString(), master.GetItem(Program.RootListId)[Program.RootListField]);
    }

    [Fact]
    public void SecurityKeyIsGenerated()
    {
      RunPostStep();
      var key = master.GetItem(Program.SecurityId)["Security Key"];
      // The key has 53 characters: 10 random letters, $subscriber$ (12), 8 letters, $date$ (6) and
      // 17 letters, so the two markers sit at 10 and 30.
      Assert.Equal(53, key.Length);
      Assert.Equal(10, key.IndexOf("$subscriber$"));
      Assert.Equal(30, key.IndexOf("$date$"));
      // $date$ is removed first because taking out $subscriber$ first would shift it from index 30
      // to 18. The 35 characters left must fall between 'A' and 'z'.
      Assert.All(key.Remove(30, 6).Remove(10, 12), c => Assert.InRange(c, 'A', 'z'));
    }

    [Fact]
    public void SecurityKeyThatIsSetStays()
    {
      master.GetItem(Program.SecurityId)["Security Key"] = "kept";
      RunPostStep();
      Assert.Equal("kept", master.GetItem(Program.SecurityId)["Security Key"]);
    }

    [Fact]
    public void MissingSecuritySettingsAreLoggedAndLaterStepsRun()
    {
      // With the Security item gone, the step logs an error through Logging.LogError, which writes
      // to standard error, and the Emailcampaign domain is still added.
      master.GetItem(Program.SecurityId).Delete();
      var error = new StringWriter();
      Console.SetError(error);
      RunPostStep();
      Assert.Contains("ERROR", error.ToString());
      Assert.NotNull(DomainManager.GetDomain("Emailcampaign"));
    }

    [Fact]
    public void CommonDomainIsAdded()
    {
      RunPostStep();
      Assert.NotNull(DomainManager.GetDomain("Emailcampaign"));
    }

    [Fact]
    public void CommonOptOutRoleIsCreated()
    {
      RunPostStep();
      Assert.True(Role.Exists(@"Emailcampaign\Common Opt Out"));
    }

    [Fact]
    public void EcmRolesGetTheirRights()
    {
      RunPostStep();
      // Order counts here: the ECM Users rule comes before the ECM Advanced Users rule.
      Assert.Equal(new[] { Users + " item:read", Advanced + " item:read" }, core.GetItem("/sitecore").AccessRules);
      Assert.Equal(new[] { Advanced + " item:read" }, core.GetItem("/sitecore/content/Applications/Analytics/Engagement Automation Designer").AccessRules);
      var workflow = master.GetItem("/sitecore/system/Workflows/Analytics Workflow").AccessRules;
      Assert.Contains(Users + " workflowState:write inherited", workflow);
      Assert.Contains(Advanced + " workflowState:delete inherited", workflow);
      var designImporter = master.GetItem("/sitecore/layout/Layouts/Design Importer").AccessRules;
      Assert.Contains(Users + " item:create", designImporter);
      Assert.Contains(Advanced + " item:delete", designImporter);
      Assert.Equal(new[] { Users + " item:read", Users + " item:write", Advanced + " item:read", Advanced + " item:write" },
        master.GetItem("/sitecore/system/Settings/Design Importer/History").AccessRules);
      foreach (var role in new[] { Users, Advanced })
      {
        Assert.Contains(Constants.SitecoreClientUsersRole, Roles.GetRolesForUser(role));
        Assert.Contains(@"sitecore\Sitecore Client Authoring", Roles.GetRolesForUser(role));
      }
    }

    [Fact]
    public void NoRightsWithoutTheEcmRoles()
    {
      // Removing only the advanced role is enough for the step to grant no rights and to add ECM
      // Users to no role.
      Roles.DeleteRole(Advanced);
      RunPostStep();
      Assert.Empty(core.GetItem("/sitecore").AccessRules);
      Assert.Empty(Roles.GetRolesForUser(Users));
    }

    [Fact]
    public void ChilkatDllMatchesTheProcess()
    {
      RunPostStep();
      // Compares against the texts LayOutSite wrote to the x64 and x32 files.
      Assert.Equal(IntPtr.Size == 8 ? "Chilkat x64" : "Chilkat x32", File.ReadAllText("bin/ChilkatDotNet2.dll"));
    }

    [Fact]
    public void SendEmailActionMovesToTheEcmElementsFolder()
    {
      // Taken before the step so that Assert.Same proves the item itself was moved, not copied or
      // recreated.
      var action = master.GetItem(Program.Rules + "Common/Actions/Send Email");
      RunPostStep();
      Assert.Same(action, master.GetItem(Folder + "Send Email"));
      // The Tags field of Tags/Default must hold the ID of the E-mail Campaign Manager tag.
      Assert.Equal(master.GetItem(Program.Rules + "Definitions/Tags/E-mail Campaign Manager").ID.ToString(), master.GetItem(Folder + "Tags/Default")["Tags"]);
    }

    [Fact]
    public void ObsoleteSendEmailActionMovesWhenTheClassicOneIsMissing()
    {
      // With the classic action deleted, the one under Definitions/Obsolete is the one that must
      // be moved.
      master.GetItem(Program.Rules + "Common/Actions/Send Email").Delete();
      var action = master.GetItem(Program.Rules + "Definitions/Obsolete/Common/Actions/Send Email");
      RunPostStep();
      Assert.Same(action, master.GetItem(Folder + "Send Email"));
    }
  }
}
