#!/usr/bin/env dotnet
#:package System.CommandLine@2.0.15
#:include nuget_config.lib.cs
using System.CommandLine;
using NugetConfig;

// With no argument given, the current working directory is used, so running the script from inside
// the repo needs no parameters.
var directory_argument = new Argument<string>("directory") { Description = "The directory to create the override config for", DefaultValueFactory = _ => Directory.GetCurrentDirectory() };
var root_command = new RootCommand("Merges repo nuget.config with user-level NuGet credentials and env-var URL overrides into build/obj/nuget.override.config") { directory_argument };

root_command.SetAction(result =>
{
  // The default factory means this is never null; the existence check below is the only validation
  // before merging.
  var directory = result.GetValue(directory_argument)!;

  if (!Directory.Exists(directory))
  {
    Console.Error.WriteLine($"Directory '{directory}' does not exist.");
    Environment.ExitCode = 1;
    return;
  }

  NugetConfigMerger.MergeConfig(directory);
});

// A refusal sets Environment.ExitCode; a parse error keeps its own code
return root_command.Parse(args).Invoke() switch { 0 => Environment.ExitCode, var code => code };
