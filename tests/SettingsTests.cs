/*
 * Loads the plugin with prepared settings files, installed-plugin records and the MenuLib page,
 * then checks what the settings file, the log and the page show. Log lines are read from
 * Console.Out, and the case without MenuLib runs the example program in a child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using MenuLib;
using UnityEngine;
using Xunit;

namespace LordaBex.Tests
{
    /// <summary>Jobs 2 and 3: the settings file's version reset, the language and the settings page.</summary>
    public class SettingsTests
    {
        [Theory]
        [InlineData("Carry Friend Mod Version = 1.0.3\n", "Config version 1.0.3 -> 1.0.4, reset to defaults")]
        [InlineData("", "Old config without Mod Version, reset to defaults")]
        public void SettingsFileOfAnotherVersionIsResetToDefaults(string versionLine, string warning)
        {
            // The plugin's warnings are read from Console.Out, so it is captured here and restored
            // in finally for later tests.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // A max count of 3 and a non-default position are written so their loss shows the
                // reset.
                using var world = new World().WithConfig("[A.Mod Info]\n" + versionLine + "[D.Rules]\nMax Carry Count = 3\nCarry Position = 背上\n").Load();
                Assert.Contains("[Warning:CarryFriend] " + warning, log.ToString());
                Assert.Equal(20, Plugin.EffectiveMaxCarryCount());
                Assert.Equal(CarryPosition.垂直背起, Plugin.CarryPositionMode());
                string file = File.ReadAllText(world.ConfigPath);
                Assert.Contains("Carry Friend Mod Version = 1.0.4", file);
                Assert.Contains("Max Carry Count = 20", file);
            }
            finally { Console.SetOut(console); }
        }

        [Theory]
        [InlineData(null, null, false)]
        [InlineData("someone.chinese.pack", "Pack", true)]
        [InlineData("gravydevsupreme.xunity.autotranslator", "XUnity Auto Translator", true)]
        public void NewSettingsFileTakesChineseOnlyBesideAChinesePlugin(string guid, string name, bool chinese)
        {
            using var world = new World();
            // A plugin record registered before the load decides the language of a new settings
            // file; with none registered the file is English.
            if (guid != null) Chainloader.AddInstalled(guid, name);
            world.Load();
            Assert.Equal(chinese, Plugin.UseChinese());
            Assert.Contains("Carry Friend Mod Name = " + (chinese ? "背起队友" : "CarryFriend"), File.ReadAllText(world.ConfigPath));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string[] Page(System.Collections.Generic.List<REPOElement> page)
            => page.Select(e => e.labelTMP.text + (e is REPOInputField f ? " = " + f.inputStringSystem.currentValue : "")).ToArray();

        [Fact]
        public void SwitchingLanguageRelabelsTheOpenSettingsPage()
        {
            using var world = new World();
            // Forces MenuAPI's static constructor to run before the plugin loads.
            RuntimeHelpers.RunClassConstructor(typeof(MenuAPI).TypeHandle);
            world.Load();
            var page = SettingsPage.Build(new GameObject("Page").transform);
            Assert.Equal(new[] { "A.Mod Info", "Language", "Mod Name = CarryFriend", "Mod Version = 1.0.4", "B.Global", "Mod Enabled",
                                 "C.Timers", "Interact Hold Duration (s)", "D.Rules", "Max Carry Count", "Carry Height", "Carry Position" }, Page(page));

            // Setting the language entry relabels the already built page in place, and the name
            // stored in the file follows.
            world.Set("Carry Friend Language", "中文");
            Assert.Equal(new[] { "A.模组信息", "语言", "模组名称 = 背起队友", "模组版本号 = 1.0.4", "B.全局设置", "模组启用",
                                 "C.时间设置", "按住E背起时间 (秒)", "D.规则设置", "最大背负数量", "背起垂直高度", "悬挂位置" }, Page(page));
            Assert.Contains("Carry Friend Mod Name = 背起队友", File.ReadAllText(world.ConfigPath));
        }

        [Fact]
        public void WithoutMenuLibTheHookIsSkipped()
        {
            // A process of its own, since MenuLib stays loaded in this one once another test loads it.
            string root = Path.Combine(Path.GetTempPath(), "lordabex-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet", $"Example.dll --name Alice --root \"{root}\"")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using Process example = Process.Start(start);
            // Sending quit ends the child, so ReadToEnd returns its whole output.
            example.StandardInput.WriteLine("quit");
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Directory.Delete(root, true);
            // Both lines come from the plugin's load in the child process.
            Assert.Contains("[Info:CarryFriend] MenuLib 未安装，跳过 REPOConfig 双语劫持。", output);
            Assert.Contains("[Info:CarryFriend] CarryFriend v1.0.4 物理重构与多端兼容分拆版已加载", output);
        }
    }
}
