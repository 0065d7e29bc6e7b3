/*
 * Rewrites the repo's nuget.config into build/obj/nuget.override.config, replacing package source
 * URLs from environment variables and copying matching credentials from the user-level
 * NuGet.Config. MergeConfig drives the sequence: find the root, load the XML, apply URL overrides,
 * merge credentials, then format and compare. Both editing steps mutate the same XmlDocument in
 * place, so their changes land in one output. The file is written only when its content differs
 * after line-ending normalization. A missing root or nuget.config prints to stderr and sets
 * Environment.ExitCode to 1 rather than throwing.
 */
using System.Text.RegularExpressions;
using System.Xml;

namespace NugetConfig;

public static class NugetConfigMerger
{
  public static void MergeConfig(string start_directory)
  {
    // Find repo root (look for .git directory or nuget.config walking up from the start directory)
    var repo_root = FindRepoRoot(start_directory);

    if (repo_root == null)
    {
      Console.Error.WriteLine("Could not find repo root (no .git directory or nuget.config found).");
      Environment.ExitCode = 1;
      return;
    }

    // The root may have been found through .git alone, so nuget.config still has to be checked
    // here.
    var nuget_config_path = Path.Combine(repo_root, "nuget.config");

    if (!File.Exists(nuget_config_path))
    {
      Console.Error.WriteLine($"No nuget.config found at {repo_root}");
      Environment.ExitCode = 1;
      return;
    }

    Console.WriteLine($"Repo root: {repo_root}");

    // Load repo nuget.config
    var doc = new XmlDocument();
    doc.Load(nuget_config_path);

    // Apply env var URL overrides
    ApplyEnvVarOverrides(doc);

    // Merge user-level credentials
    MergeUserCredentials(doc);

    // Write to build/obj/nuget.override.config
    var object_directory = Path.Combine(repo_root, "build", "obj");

    // CreateDirectory also creates the intermediate build directory when it is missing.
    if (!Directory.Exists(object_directory))
      Directory.CreateDirectory(object_directory);

    var override_config_path = Path.Combine(object_directory, "nuget.override.config");

    // Format the output nicely
    var existing_content = File.Exists(override_config_path) ? File.ReadAllText(override_config_path) : "";
    var new_content = FormatXml(doc);

    // Comparing normalized text means a checkout with CRLF endings does not trigger a rewrite on
    // every run.
    if (Normalize(new_content) != Normalize(existing_content))
    {
      // The BOM-emitting encoding adds the byte order mark once, since FormatXml strips it from
      // the string it returns.
      File.WriteAllText(override_config_path, new_content, new System.Text.UTF8Encoding(true));
      Console.WriteLine($"Written: {override_config_path}");
    }
    else
    {
      Console.WriteLine("nuget.override.config already up to date.");
    }
  }

  // Converts a feed key (PascalCase) to an environment variable name.
  // e.g. "ToolName" -> "TOOL_NAME_NUGET_FEED_URL"
  public static string DeriveEnvVarName(string feed_key)
  {
    // Insert underscore between camelCase/PascalCase transitions
    var spaced = Regex.Replace(feed_key, @"(?<=[a-z])(?=[A-Z])", "_");
    // Splits an acronym from the following word, so "ABCFeed" becomes "ABC_Feed" and finally
    // "ABC_FEED_NUGET_FEED_URL".
    spaced = Regex.Replace(spaced, @"(?<=[A-Z])(?=[A-Z][a-z])", "_");
    // Collapses runs of dots, hyphens and underscores, including ones just inserted, so
    // "my-feed.v2" yields "MY_FEED_V2_NUGET_FEED_URL".
    spaced = Regex.Replace(spaced, @"[.\-_]+", "_");
    // Trimming drops edge separators, as in "_Feed-" becoming "FEED"; invariant casing keeps the
    // name independent of the current culture.
    spaced = spaced.Trim('_').ToUpperInvariant();
    return spaced + "_NUGET_FEED_URL";
  }

  private static void ApplyEnvVarOverrides(XmlDocument doc)
  {
    // Only direct children of the root element are searched.
    var package_sources = FindElement(doc.DocumentElement!, "packageSources");

    if (package_sources == null)
      return;

    // Iterate all child "add" elements directly
    foreach (XmlNode child in package_sources.ChildNodes)
    {
      // Skips text, comments and any other elements, such as clear.
      if (child is not XmlElement add || add.Name != "add")
        continue;

      var key = add.GetAttribute("key");

      if (string.IsNullOrEmpty(key))
        continue;

      // Check for an override by converting key to an env var name:
      //   ToolName             -> TOOL_NAME_NUGET_FEED_URL
      var env_var_name = DeriveEnvVarName(key);
      var env_url      = Environment.GetEnvironmentVariable(env_var_name);

      // An empty variable counts as unset, so it cannot blank out a URL.
      if (!string.IsNullOrEmpty(env_url))
      {
        var original = add.GetAttribute("value");
        // Only the value attribute changes; other attributes on the element are kept.
        add.SetAttribute("value", env_url);
        Console.WriteLine($"  {key}: URL overridden from ${env_var_name}");
        Console.WriteLine($"    {original} -> {env_url}");
      }
      else
      {
        Console.WriteLine($"  {key}: no override (${env_var_name} not set)");
      }
    }
  }

  private static void MergeUserCredentials(XmlDocument doc)
  {
    var user_config_path = GetUserNuGetConfigPath();

    if (!File.Exists(user_config_path))
    {
      Console.WriteLine($"No user-level NuGet.Config found at {user_config_path}");
      return;
    }

    var user_doc = new XmlDocument();
    user_doc.Load(user_config_path);

    var user_credentials = FindElement(user_doc.DocumentElement!, "packageSourceCredentials");

    if (user_credentials == null)
    {
      Console.WriteLine("No packageSourceCredentials in user-level config.");
      return;
    }

    // Get source keys from the repo config
    var source_keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var package_sources = FindElement(doc.DocumentElement!, "packageSources");

    if (package_sources != null)
    {
      foreach (XmlNode child in package_sources.ChildNodes)
      {
        if (child is XmlElement add && add.Name == "add")
          source_keys.Add(add.GetAttribute("key"));
      }
    }

    // Find or create packageSourceCredentials in the output
    var output_credentials = FindElement(doc.DocumentElement!, "packageSourceCredentials");

    // A newly created section is appended as the last child of the root.
    if (output_credentials == null)
    {
      output_credentials = doc.CreateElement("packageSourceCredentials");
      doc.DocumentElement!.AppendChild(output_credentials);
    }

    // Copy matching credential entries
    var merged_count = 0;

    foreach (XmlNode child in user_credentials.ChildNodes)
    {
      // Credential elements are named after their source key, and sources absent from the repo
      // config are skipped.
      if (child is not XmlElement source || !source_keys.Contains(source.Name))
        continue;

      // Check if this source already has credentials in the output
      var already_exists = false;

      // Credentials already present in the repo config take precedence and are never replaced by
      // user-level ones.
      foreach (XmlNode existing_child in output_credentials.ChildNodes)
      {
        if (existing_child is XmlElement existing && existing.Name == source.Name)
        {
          already_exists = true;
          break;
        }
      }

      if (!already_exists)
      {
        // A deep import is required because the node belongs to the user document and cannot be
        // appended directly.
        var imported = doc.ImportNode(source, true);
        output_credentials.AppendChild(imported);
        merged_count++;
        Console.WriteLine($"  Merged credentials for: {source.Name}");
      }
    }

    if (merged_count > 0) Console.WriteLine($"Merged {merged_count} credential(s) from {user_config_path}");
    else Console.WriteLine("No matching credentials to merge.");
  }

  private static string? FindRepoRoot(string start_dir)
  {
    // Walk up from start_dir looking for .git
    var dir = Path.GetFullPath(start_dir);

    // The walk is capped at 100 levels and stops at the filesystem root.
    for (var i = 0; i < 100; i++)
    {
      if (Directory.Exists(Path.Combine(dir, ".git")))
        return dir;

      var parent = Path.GetDirectoryName(dir);

      if (string.IsNullOrEmpty(parent) || parent == dir)
        break;

      dir = parent;
    }

    // Fallback: look for nuget.config
    dir = Path.GetFullPath(start_dir);

    for (var i = 0; i < 100; i++)
    {
      if (File.Exists(Path.Combine(dir, "nuget.config")))
        return dir;

      var parent = Path.GetDirectoryName(dir);

      if (string.IsNullOrEmpty(parent) || parent == dir)
        break;

      dir = parent;
    }

    return null;
  }

  private static string GetUserNuGetConfigPath()
  {
    if (OperatingSystem.IsWindows())
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NuGet", "NuGet.Config");

    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "NuGet", "NuGet.Config");
  }

  private static XmlElement? FindElement(XmlElement parent, string name)
  {
    foreach (XmlNode child in parent.ChildNodes)
    {
      // Returns the first match only; names are compared case-sensitively.
      if (child is XmlElement element && element.Name == name)
        return element;
    }
    return null;
  }

  private static string FormatXml(XmlDocument doc)
  {
    // LF line endings are forced whatever the platform, and the XML declaration is kept.
    var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", NewLineChars = "\n", NewLineHandling = NewLineHandling.Replace, OmitXmlDeclaration = false, Encoding = new System.Text.UTF8Encoding(true) };
    using var stream = new MemoryStream();
    // The writer is disposed before the stream is read so that all buffered output is flushed.
    using (var writer = XmlWriter.Create(stream, settings)) doc.Save(writer);
    // The BOM decodes as U+FEFF and is trimmed so the text compares equal to ReadAllText output; a
    // trailing newline ends the file.
    return System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF') + "\n";
  }

  /// <summary>
  /// Lone CR characters are also turned into LF.
  /// </summary>
  private static string Normalize(string text) => text.Replace("\r\n", "\n").Replace("\r", "\n");
}
