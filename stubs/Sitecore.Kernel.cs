// Stand-in for Sitecore CMS (Sitecore.Kernel): only what the post step and the installer's part call, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Security;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore
{
  public static class ItemIDs
  {
    public static readonly ID ContentRoot = new ID("{C0A7E4B1-5D2E-4F3A-9B8C-7D6E5F4A3B21}");
  }
}

namespace Sitecore.Configuration
{
  public static class About
  {
    /// <summary>
    /// This value is fixed in this stub, while Sitecore reports the version of the installed
    /// kernel.
    /// </summary>
    public static readonly string Version = "8.0.0";
  }
}

namespace Sitecore.Diagnostics
{
  public static class Assert
  {
    public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
    {
      if (String.IsNullOrEmpty(argument))
      {
        throw new ArgumentException("Null or empty", argumentName);
      }
    }
  }
}

namespace Sitecore.IO
{
  public static class FileUtil
  {
    /// <summary>
    /// Maps the path against the process's current directory, while Sitecore maps it under the web
    /// application's root.
    /// </summary>
    public static string MapPath(string path) => Path.Combine(Environment.CurrentDirectory, path.TrimStart('/'));
  }
}

namespace Sitecore.Data
{
  public class ID
  {
    private readonly string text;

    public ID(string id) => text = new Guid(id).ToString("B").ToUpperInvariant();
    public override string ToString() => text;
  }

  public class Database
  {
    private static readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>();
    private readonly Item root = new Item(String.Empty, null, null);

    public static Database Create(string name) => Databases[name] = new Database();
    public static Database GetDatabase(string name) => Databases[name];
    public Item GetItem(ID id) => Find(root, id.ToString());

    public Item GetItem(string path)
    {
      if (Guid.TryParse(path, out _))
      {
        return GetItem(new ID(path));
      }
      var item = root;
      foreach (var name in (path ?? String.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
      {
        item = item?.Children[name];
      }
      return item == root ? null : item;
    }

    public Item CreateItem(string path, ID id = null)
    {
      var slash = path.LastIndexOf('/');
      return GetItem(path) ?? new Item(path.Substring(slash + 1), id, slash > 0 ? CreateItem(path.Substring(0, slash)) : root);
    }

    private static Item Find(Item item, string id) => item.ID.ToString() == id ? item : item.Children.Select(child => Find(child, id)).FirstOrDefault(found => found != null);
  }
}

namespace Sitecore.Data.Items
{
  public class Item
  {
    private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public Item(string name, ID id, Item parent)
    {
      Name = name;
      ID = id ?? new ID(Guid.NewGuid().ToString());
      Parent = parent;
      parent?.Children.Add(this);
    }

    public ID ID { get; }
    public string Name { get; }
    public Item Parent { get; private set; }
    public ChildList Children { get; } = new ChildList();
    public ItemEditing Editing { get; } = new ItemEditing();
    public List<string> AccessRules { get; } = new List<string>();

    public string this[string field]
    {
      get => fields.TryGetValue(field, out var value) ? value : String.Empty;
      set => fields[field] = value;
    }

    public Item Add(string name, BranchItem branch) => branch.InnerItem.CopyTo(this, name);

    public void MoveTo(Item destination)
    {
      Delete();
      Parent = destination;
      destination.Children.Add(this);
    }

    public void Delete() => Parent.Children.Remove(this);

    private Item CopyTo(Item parent, string name)
    {
      var copy = new Item(name, null, parent);
      foreach (var field in fields)
      {
        copy[field.Key] = field.Value;
      }
      foreach (var child in Children)
      {
        child.CopyTo(copy, child.Name);
      }
      return copy;
    }
  }

  public class ChildList : List<Item>
  {
    public Item this[string name] => Find(item => name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
  }

  public class ItemEditing
  {
    /// <summary>
    /// Both do nothing here, so field writes take effect without them; in Sitecore a field can be
    /// written only between BeginEdit and EndEdit, and EndEdit saves it.
    /// </summary>
    public void BeginEdit() { }
    public void EndEdit() { }
  }

  public class BranchItem
  {
    private BranchItem(Item item) => InnerItem = item;

    public Item InnerItem { get; }

    public static explicit operator BranchItem(Item item) => item == null ? null : new BranchItem(item);
  }
}

namespace Sitecore.Security
{
  // Stands in for Sitecore's role provider: roles and their members, in memory.
  public class MemoryRoleProvider : RoleProvider
  {
    private static readonly Dictionary<string, HashSet<string>> Members = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    public override string ApplicationName { get; set; }

    public override void CreateRole(string roleName) => Members[roleName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) => Members.Remove(roleName);
    public override bool RoleExists(string roleName) => Members.ContainsKey(roleName);
    public override string[] GetAllRoles() => Members.Keys.ToArray();

    public override void AddUsersToRoles(string[] usernames, string[] roleNames)
    {
      foreach (var roleName in roleNames)
      {
        Members[roleName].UnionWith(usernames);
      }
    }

    public override string[] GetRolesForUser(string username) => Members.Where(role => role.Value.Contains(username)).Select(role => role.Key).ToArray();
    public override string[] FindUsersInRole(string roleName, string usernameToMatch) => throw new NotSupportedException();
    public override string[] GetUsersInRole(string roleName) => throw new NotSupportedException();
    public override bool IsUserInRole(string username, string roleName) => throw new NotSupportedException();
    public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) => throw new NotSupportedException();
  }
}

namespace Sitecore.Security.Accounts
{
  public class User
  {
    private static readonly HashSet<string> Users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static void Create(string userName) => Users.Add(userName);
    public static bool Exists(string userName) => Users.Contains(userName);
  }

  public class UserSwitcher : IDisposable
  {
    /// <summary>
    /// Ignores its arguments, while Sitecore's UserSwitcher switches the context user until it is
    /// disposed.
    /// </summary>
    public UserSwitcher(string userName, bool updateContextUser) { }
    public void Dispose() { }
  }

  public class Role
  {
    private Role(string name) => Name = name;

    public string Name { get; }

    public static bool Exists(string roleName) => Roles.RoleExists(roleName);
    public static Role FromName(string roleName) => new Role(roleName);
  }

  public static class RolesInRolesManager
  {
    public static bool RolesInRolesSupported => true;
    public static void AddRoleToRoles(Role role, IEnumerable<Role> targetRoles) => Roles.AddUsersToRoles(new[] { role.Name }, targetRoles.Select(target => target.Name).ToArray());
  }
}

namespace Sitecore.Security.AccessControl
{
  public class AccessRight
  {
    public static readonly AccessRight ItemRead = new AccessRight("item:read");
    public static readonly AccessRight ItemWrite = new AccessRight("item:write");
    public static readonly AccessRight ItemCreate = new AccessRight("item:create");
    public static readonly AccessRight ItemDelete = new AccessRight("item:delete");
    public static readonly AccessRight WorkflowStateWrite = new AccessRight("workflowState:write");
    public static readonly AccessRight WorkflowStateDelete = new AccessRight("workflowState:delete");

    private AccessRight(string name) => Name = name;

    public string Name { get; }
  }
}

namespace Sitecore.Security.Domains
{
  public class Domain
  {
  }
}

namespace Sitecore.SecurityModel
{
  using Sitecore.Security.Domains;

  public static class DomainManager
  {
    private static readonly HashSet<string> Domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static Domain GetDomain(string name) => Domains.Contains(name) ? new Domain() : null;
    public static void AddDomain(string name) => Domains.Add(name);
    public static void RemoveDomain(string name) => Domains.Remove(name);
  }

  public class SecurityDisabler : IDisposable
  {
    /// <summary>
    /// Does nothing, while Sitecore's SecurityDisabler turns off security checks until it is
    /// disposed.
    /// </summary>
    public void Dispose() { }
  }
}
