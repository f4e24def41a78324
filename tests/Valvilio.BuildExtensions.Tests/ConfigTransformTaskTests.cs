/*
 * Tests the ConfigTransformTask build task, which fills $(Key) placeholders in a template from a
 * base settings file and a Release settings file. One test runs real MSBuild on the example
 * project. The others write small files to a fresh temp folder through Run and execute the task
 * there with a BuildEngine that records errors and warnings. They then check the result, the
 * messages and the written output. Together they cover overwritable values, nested placeholders,
 * CDATA and comment forms, missing files and keys, and ConfigSource chains with cycle detection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Framework;
using Valvilio.BuildExtensions.BuildTasks;
using Xunit;

namespace Valvilio.BuildExtensions.Tests
{
    public class ConfigTransformTaskTests
    {
        private const string Template = "template.config";

        [Fact]
        public void MSBuildRunsTheTaskOnTheExample()
        {
            // Walks up from the output folder to the first folder that holds examples. If none is
            // found, GetDirectoryName reaches null at the root and Path.Combine throws.
            var example = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(example, "examples")))
            {
                example = Path.GetDirectoryName(example);
            }

            var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            // The task assembly under test is passed by path, together with a unique output file.
            var msbuild = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList =
                {
                    "msbuild", Path.Combine(example, "examples", "ConfigTransform", "ConfigTransform.proj"), "-nologo", "-p:Configuration=Release",
                    "-p:ValvilioBuildExtensionsAssembly=" + typeof(ConfigTransformTask).Assembly.Location, "-p:ConfigOutputFile=" + output,
                },
                RedirectStandardOutput = true,
            });
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall
            // msbuild.
            var log = msbuild.StandardOutput.ReadToEnd();
            msbuild.WaitForExit();

            // The msbuild log becomes the failure message.
            Assert.True(msbuild.ExitCode == 0, log);
            var config = File.ReadAllText(output);
            Assert.Contains("<add hostname=\"127.0.0.1\" tcpport=\"11311\" />", config);
            Assert.Contains("numberofsockets=\"25\"", config);
            // Matches a whole line with its four-space indent and \n ends, so the inserted element
            // must keep that layout.
            Assert.Contains("\n    <monitorconfiguration failedthreshold=\"10\" checkinterval=\"00:00:10\" />\n", config);
            File.Delete(output);
        }

        [Fact]
        public void BuildConfigurationValuesReplaceOnlyOverwritableBaseValues()
        {
            // Open is overwritable and takes the Release value. Fixed is not and keeps the base
            // value. Only exists just in the Release file and is added. Result: "release base
            // release".
            var run = Run(
                "<settings><add key=\"Open\" value=\"base\" overwritable=\"true\" /><add key=\"Fixed\" value=\"base\" overwritable=\"false\" /></settings>",
                "<settings><add key=\"Open\" value=\"release\" /><add key=\"Fixed\" value=\"release\" /><add key=\"Only\" value=\"release\" /></settings>",
                "$(Open) $(Fixed) $(Only)");

            Assert.True(run.Succeeded);
            Assert.Equal("release base release", run.Output);
        }

        [Fact]
        public void EveryPlaceholderFormIsFilledAndValuesMayHoldPlaceholders()
        {
            // Host holds $(Name):$(Port) and fills to cache:11211 even though Name and Port come
            // after it. The addsection supplies its CDATA body. The template's CDATA and comment
            // wrappers are dropped, leaving the bare values.
            var run = Run(
                "<settings><add key=\"Host\" value=\"$(Name):$(Port)\" /><add key=\"Name\" value=\"cache\" /><add key=\"Port\" value=\"11211\" />"
                + "<addsection key=\"Section\"><value><![CDATA[<section a=\"1\" />]]></value></addsection></settings>",
                null,
                "<a>$(Host)</a><![CDATA[ $(Section) ]]><!-- $(Port) -->");

            Assert.Equal("<a>cache:11211</a><section a=\"1\" />11211", run.Output);
        }

        [Fact]
        public void AMissingBuildConfigurationFileWarnsAndUsesTheBaseValues()
        {
            // Only the base file is written, so the Release lookup gives a warning, not an error,
            // and the base value is used.
            var run = Run("<settings><add key=\"Key\" value=\"base\" overwritable=\"true\" /></settings>", null, "$(Key)");

            Assert.True(run.Succeeded);
            Assert.Contains("Settings file for configuration:Release was not found", Assert.Single(run.Engine.Warnings));
            Assert.Equal("base", run.Output);
        }

        [Fact]
        public void AMissingKeyIsLoggedAndItsPlaceholderLeftInTheWrittenOutput()
        {
            // The missing key is logged as an error, yet the output is still written, with that
            // placeholder left as it was.
            var run = Run("<settings><add key=\"Key\" value=\"base\" /></settings>", null, "$(Key) $(Missing)");

            Assert.Contains(run.Engine.Errors, error => error.Contains("Setting for key:Missing not found"));
            Assert.Equal("base $(Missing)", run.Output);
        }

        [Fact]
        public void AMissingBaseFileFailsTheTask()
        {
            // With no base file the task returns false and writes no output.
            var run = Run(null, null, "$(Key)");

            Assert.False(run.Succeeded);
            Assert.Contains("config.base.config does not exist", Assert.Single(run.Engine.Errors));
            Assert.Null(run.Output);
        }

        [Fact]
        public void ConfigSourceChainsAreFollowedAndCyclesRefused()
        {
            // The base file has no settings of its own, only a ConfigSource pointing at
            // shared.config, whose Key is used.
            var chained = Run("<settings ConfigSource=\"shared.config\" />", null, "$(Key)", "<settings><add key=\"Key\" value=\"shared\" /></settings>");
            Assert.Equal("shared", chained.Output);

            // shared.config points back to the base file, so the chain loops and must be refused.
            var cycle = Run("<settings ConfigSource=\"shared.config\" />", null, "$(Key)", "<settings ConfigSource=\"config.base.config\" />");
            Assert.False(cycle.Succeeded);
            Assert.Contains("Cycle detected in ConfigSource", Assert.Single(cycle.Engine.Errors));
        }

        /// <summary>
        /// Writes the given files (null ones left out) to a new folder and runs the task there for Release.
        /// </summary>
        private static TaskRun Run(string baseConfig, string releaseConfig, string template, string sharedConfig = null)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // A null content skips its file, which is how a test makes that file missing.
            var files = new Dictionary<string, string> { ["config.base.config"] = baseConfig, ["config.Release.config"] = releaseConfig, [Template] = template, ["shared.config"] = sharedConfig };
            foreach (var file in files)
            {
                if (file.Value != null)
                {
                    File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
                }
            }

            var output = Path.Combine(folder, "output.config");
            var engine = new BuildEngine();
            var task = new ConfigTransformTask { BuildEngine = engine, Configuration = "Release", ConfigBaseDir = folder, ConfigTemplate = Template, OutputFile = output };
            // Output is null when the task wrote no file, and it is read before the folder is
            // deleted.
            var run = new TaskRun { Succeeded = task.Execute(), Engine = engine, Output = File.Exists(output) ? File.ReadAllText(output) : null };
            Directory.Delete(folder, true);
            return run;
        }

        private sealed class TaskRun
        {
            public bool Succeeded;
            public string Output;
            public BuildEngine Engine;
        }

        /// <summary>
        /// Collects what the task logs, in place of MSBuild.
        /// </summary>
        private sealed class BuildEngine : IBuildEngine
        {
            public readonly List<string> Errors = new List<string>();
            public readonly List<string> Warnings = new List<string>();

            /// <summary>
            /// Only errors and warnings are kept. Messages and custom events are dropped, and the
            /// other members give fixed values.
            /// </summary>
            public bool ContinueOnError => false;

            public int LineNumberOfTaskNode => 0;

            public int ColumnNumberOfTaskNode => 0;

            public string ProjectFileOfTaskNode => "test.proj";

            /// <summary>
            /// Reports success without building anything.
            /// </summary>
            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => true;

            public void LogCustomEvent(CustomBuildEventArgs e)
            {
            }

            public void LogErrorEvent(BuildErrorEventArgs e) => this.Errors.Add(e.Message);

            public void LogMessageEvent(BuildMessageEventArgs e)
            {
            }

            public void LogWarningEvent(BuildWarningEventArgs e) => this.Warnings.Add(e.Message);
        }
    }
}
