/*
 * Tests a NuGet config tool end to end by building it once into a temporary folder and then
 * starting it with dotnet in separate processes. Each run uses a throwaway repo folder and a
 * throwaway HOME folder. The shared BuiltProgram fixture supplies the output folder that every
 * ProgramTests run reads, and it must finish building before any test starts the tool.
 * DeriveEnvVarName is checked directly, without starting a process.
 */
using System.Diagnostics;
using Xunit;

namespace NugetConfig.Tests;

// Builds the program once, as its users build it, for the tests that start it
public sealed class BuiltProgram : IDisposable
{
  /// <summary>
  /// A fresh temporary folder is created with the fixture, and Dispose deletes it with everything
  /// built into it.
  /// </summary>
  public string OutputDirectory { get; } = Directory.CreateTempSubdirectory("nuget_config_build").FullName;

  public BuiltProgram()
  {
    // Goes up four folders from the test binaries to reach the folder holding src, so the build
    // path depends on this depth.
    var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    var (code, output, _) = Run(root, [], "build", Path.Combine(root, "src", "build", "fbuild", "nuget_config.cs"), "-o", OutputDirectory);
    // If the build fails, its console output becomes the assertion message, which shows why it
    // failed.
    Assert.True(code == 0, output);
  }

  // Runs dotnet in its own process; variables are set in that process only
  public static (int code, string output, string error) Run(string working_directory, Dictionary<string, string> variables, params string[] args)
  {
    var start = new ProcessStartInfo("dotnet", args) { WorkingDirectory = working_directory, RedirectStandardOutput = true, RedirectStandardError = true };

    // Drops every inherited variable ending in _NUGET_FEED_URL so the runner's own environment
    // cannot add overrides. ToList copies the keys first, because the dictionary cannot be changed
    // while it is being enumerated.
    foreach (var name in start.Environment.Keys.Where(name => name.EndsWith("_NUGET_FEED_URL")).ToList())
      start.Environment.Remove(name);

    // Applied after the removal so a test can add overrides back. An empty value is still set,
    // which the override test relies on.
    foreach (var (name, value) in variables)
      start.Environment[name] = value;

    using var process = Process.Start(start)!;
    // Reads stderr asynchronously while stdout is read in full. Otherwise a child that fills one
    // pipe could block while this side waits on the other.
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, output, error.Result);
  }

  public void Dispose() => Directory.Delete(OutputDirectory, true);
}

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own temp folder, while the
/// BuiltProgram fixture is shared.
/// </summary>
public sealed class ProgramTests(BuiltProgram program) : IClassFixture<BuiltProgram>, IDisposable
{
  /// <summary>
  /// The naming rules turn the keys ToolName and nuget.org into TOOL_NAME_NUGET_FEED_URL and
  /// NUGET_ORG_NUGET_FEED_URL.
  /// </summary>
  const string sources = """<packageSources><add key="ToolName" value="https://tool.example.invalid/v3/index.json" /><add key="nuget.org" value="https://public.example.invalid/v3/index.json" /></packageSources>""";
  const string tool_url = "https://override.example.invalid/v3/index.json";

  readonly string temp = Directory.CreateTempSubdirectory("nuget_config_test").FullName;
  string Home => Path.Combine(temp, "home");
  string Repo => Path.Combine(temp, "repo");
  string Written => Path.Combine(Repo, "build", "obj", "nuget.override.config");

  // Starts the built program with HOME at the test's own folder, never the real user config
  (int code, string output, string error) RunTool(string working_directory, Dictionary<string, string> variables, params string[] args)
  {
    // This changes the caller's dictionary, so each call passes a new one.
    variables["HOME"] = Home;
    return BuiltProgram.Run(working_directory, variables, [Path.Combine(program.OutputDirectory, "nuget_config.dll"), .. args]);
  }

  void WriteRepo(string settings, bool git = true)
  {
    // When git is false, Path.Combine with an empty string is just Repo, so no .git folder is made
    // and only nuget.config marks the repo.
    Directory.CreateDirectory(Path.Combine(Repo, git ? ".git" : ""));
    File.WriteAllText(Path.Combine(Repo, "nuget.config"), $"<configuration>{settings}</configuration>");
  }

  void WriteUserConfig(string settings)
  {
    // Because HOME points at Home, this is the user-level config path the tool is expected to
    // read.
    var folder = Directory.CreateDirectory(Path.Combine(Home, ".nuget", "NuGet")).FullName;
    File.WriteAllText(Path.Combine(folder, "NuGet.Config"), $"<configuration>{settings}</configuration>");
  }

  [Theory]
  [InlineData(true)]
  [InlineData(false)]
  public void WritesOverrideConfigAtRepoRootFromBelowIt(bool git)
  {
    WriteRepo(sources, git);
    var below = Directory.CreateDirectory(Path.Combine(Repo, "src", "app")).FullName;

    // A nuget.config below the .git folder does not make a root
    if (git)
      File.WriteAllText(Path.Combine(Repo, "src", "nuget.config"), "<configuration />");

    var (code, output, _) = RunTool(below, []);

    Assert.Equal(0, code);
    Assert.Contains($"Repo root: {Repo}", output);
    Assert.Contains($"Written: {Written}", output);
    Assert.Contains("https://tool.example.invalid/v3/index.json", File.ReadAllText(Written));
  }

  [Fact]
  public void OverridesFeedUrlsFromVariables()
  {
    WriteRepo(sources);

    var (_, output, _) = RunTool(Repo, new() { ["TOOL_NAME_NUGET_FEED_URL"] = tool_url, ["NUGET_ORG_NUGET_FEED_URL"] = "" });

    Assert.Contains($"https://tool.example.invalid/v3/index.json -> {tool_url}", output);
    Assert.Contains("nuget.org: no override ($NUGET_ORG_NUGET_FEED_URL not set)", output);
    var written = File.ReadAllText(Written);
    Assert.Contains($"""<add key="ToolName" value="{tool_url}" />""", written);
    Assert.Contains("""<add key="nuget.org" value="https://public.example.invalid/v3/index.json" />""", written);
  }

  [Fact]
  public void MergesUserCredentialsOfRepoSourcesOnly()
  {
    WriteRepo(sources + """<packageSourceCredentials><ToolName><add key="Username" value="repo" /></ToolName></packageSourceCredentials>""");
    WriteUserConfig("""<packageSourceCredentials><ToolName><add key="Username" value="user" /></ToolName><nuget.org><add key="Username" value="public" /></nuget.org><Other><add key="Username" value="other" /></Other></packageSourceCredentials>""");

    var (_, output, _) = RunTool(Repo, []);

    // Only the nuget.org credential counts. ToolName keeps the repo's value, and Other is not a
    // repo source, so the count is 1.
    Assert.Contains("Merged 1 credential(s) from", output);
    var written = File.ReadAllText(Written);
    Assert.Contains("value=\"repo\"", written);
    Assert.Contains("value=\"public\"", written);
    Assert.DoesNotContain("value=\"user\"", written);
    Assert.DoesNotContain("value=\"other\"", written);
  }

  [Theory]
  [InlineData(null, "No user-level NuGet.Config found at")]
  [InlineData("<packageSources />", "No packageSourceCredentials in user-level config.")]
  [InlineData("""<packageSourceCredentials><Other><add key="Username" value="other" /></Other></packageSourceCredentials>""", "No matching credentials to merge.")]
  public void SaysWhenNoCredentialsAreMerged(string? user_settings, string message)
  {
    WriteRepo(sources);

    if (user_settings != null)
      WriteUserConfig(user_settings);

    Assert.Contains(message, RunTool(Repo, []).output);
  }

  [Fact]
  public void RewritesOnlyWhenInputChanges()
  {
    WriteRepo(sources);
    RunTool(Repo, []);
    // Saving the write time lets the next run prove that an unchanged input leaves the file
    // untouched.
    var first_write = File.GetLastWriteTimeUtc(Written);

    Assert.Contains("nuget.override.config already up to date.", RunTool(Repo, []).output);
    Assert.Equal(first_write, File.GetLastWriteTimeUtc(Written));
    // A new variable value changes the input, so the file is written again.
    Assert.Contains($"Written: {Written}", RunTool(Repo, new() { ["TOOL_NAME_NUGET_FEED_URL"] = tool_url }).output);
  }

  [Fact]
  public void RefusesBadInput()
  {
    // No such directory, no repo root above the folder, a repo root without nuget.config
    var bare = Directory.CreateDirectory(Path.Combine(temp, "bare")).FullName;
    Directory.CreateDirectory(Path.Combine(Repo, ".git"));

    // Each directory is passed as the argument while the working folder is temp. Every case must
    // exit with 1 and print its message on stderr.
    foreach (var (directory, message) in new[] { (Path.Combine(temp, "missing"), "does not exist."), (bare, "Could not find repo root"), (Repo, "No nuget.config found at") })
    {
      var (code, _, error) = RunTool(temp, [], directory);

      Assert.Equal(1, code);
      Assert.Contains(message, error);
      // A refused run must not create a build folder in the directory it was given.
      Assert.False(Directory.Exists(Path.Combine(directory, "build")));
    }
  }

  [Fact]
  public void PrintsUsageAndRejectsASecondArgument()
  {
    var (code, output, _) = RunTool(temp, [], "--help");

    Assert.Equal(0, code);
    Assert.Contains("Merges repo nuget.config with user-level NuGet credentials", output);
    Assert.Contains("<directory>  The directory to create the override config for [default: ", output);
    Assert.Contains("--help", output);

    (code, _, var error) = RunTool(temp, [], "one", "two");

    // Only one positional directory is accepted, so the extra argument is rejected by name.
    Assert.NotEqual(0, code);
    Assert.Contains("Unrecognized command or argument 'two'", error);
  }

  public void Dispose() => Directory.Delete(temp, true);
}

public class DeriveEnvVarNameTests
{
  /// <summary>
  /// Worked cases: a new word starts at each capital, but the run API stays whole before Feed.
  /// Hyphens and dots become underscores, and everything is uppercased and ends with
  /// _NUGET_FEED_URL.
  /// </summary>
  [Theory]
  [InlineData("ToolName", "TOOL_NAME_NUGET_FEED_URL")]
  [InlineData("MyAPIFeed", "MY_API_FEED_NUGET_FEED_URL")]
  [InlineData("my-nuget.org", "MY_NUGET_ORG_NUGET_FEED_URL")]
  public void FollowsTheNamingRules(string key, string expected) => Assert.Equal(expected, NugetConfigMerger.DeriveEnvVarName(key));
}
