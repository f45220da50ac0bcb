/*
 * Runs the built DesinstaladorTrasporte.exe under Mono against a private copy of the machine tree
 * from the test output, then checks its exit code, its console output and the agents.config it
 * leaves behind. The constructor copies the tree to a fresh temp directory and snapshots
 * agents.config. Each test edits registry keys through Key and SetValue before calling Run, and
 * Dispose deletes the copy. Run points Mono's file-based registry and ExchangeInstallPath at the
 * copy, so the stub's snap-in lookup and agents.config edits touch only that copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DesinstaladorTrasporte.Tests
{
  // Each test starts the built program under Mono on its own copy of stubs/machine.
  public class ProgramTests : IDisposable
  {
    /// <summary>
    /// Lowercase prefix of the snap-in registry keys; tests append "admin" or "e2010" to name one
    /// snap-in.
    /// </summary>
    private const string SNAPINS = "software/microsoft/powershell/1/powershellsnapins/microsoft.exchange.management.powershell.";
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A new GUID directory per test instance, so tests never share registry or agents.config
    /// state.
    /// </summary>
    private readonly string m_machine = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string m_agentsConfig;
    private readonly string m_agentsBefore;

    public ProgramTests()
    {
      string source = Path.Combine(Bin, "machine");
      foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
      {
        // What follows the source prefix begins with a separator, so plain concatenation keeps the
        // relative layout under m_machine.
        string target = m_machine + file.Substring(source.Length);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file, target);
      }
      m_agentsConfig = Path.Combine(m_machine, "exchange", "TransportRoles", "Shared", "agents.config");
      // Baseline for the tests that expect the program to leave agents.config untouched.
      m_agentsBefore = File.ReadAllText(m_agentsConfig);
    }

    public void Dispose()
    {
      Directory.Delete(m_machine, true);
    }

    private string Key(string key)
    {
      return Path.Combine(m_machine, "registry", "LocalMachine", key);
    }

    // Writes a registry value in Mono's file format.
    private void SetValue(string key, string name, string type, string value)
    {
      Directory.CreateDirectory(Key(key));
      // Overwrites the whole values.xml, so afterwards the key holds only this one value.
      File.WriteAllText(Path.Combine(Key(key), "values.xml"), "<values><value name=\"" + name + "\" type=\"" + type + "\">" + value + "</value></values>");
    }

    private int Run(string arguments, out string output)
    {
      ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "DesinstaladorTrasporte.exe") + "\" " + arguments);
      psi.RedirectStandardOutput = true;
      psi.UseShellExecute = false;
      psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_machine, "registry");
      psi.EnvironmentVariables["ExchangeInstallPath"] = Path.Combine(m_machine, "exchange") + "/";
      Process p = Process.Start(psi);
      // Standard output is drained before WaitForExit; waiting first could block forever once the
      // pipe buffer fills.
      output = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return p.ExitCode;
    }

    private void AssertAgentUninstalled()
    {
      string agents = File.ReadAllText(m_agentsConfig);
      // Exactly one agent element must remain, and it must be the Transport Rule Agent, still
      // enabled.
      Assert.Single(Regex.Matches(agents, "<agent "));
      Assert.Contains("<agent name=\"Transport Rule Agent\" enabled=\"true\" />", agents);
    }

    [Fact]
    public void Exchange2010WithBothSnapInsUninstallsTheAgent()
    {
      // The copied tree's e2010 key stays in place, so adding the admin key leaves both snap-ins
      // registered.
      SetValue(SNAPINS + "admin", "Version", "string", "8.0.0.0");
      Assert.Equal(0, Run("1", out string output));
      Assert.Contains("Exchange version = v2010", output);
      Assert.Contains("Command = Disable-TransportAgent -Identity", output);
      Assert.Contains("Command = Uninstall-TransportAgent -Identity", output);
      Assert.Contains("Desinstalador Transporte - End0", output);
      AssertAgentUninstalled();
    }

    [Fact]
    public void Exchange2007LoadsTheAdminSnapIn()
    {
      Directory.Delete(Key(SNAPINS + "e2010"), true);
      SetValue(SNAPINS + "admin", "Version", "string", "8.0.0.0");
      Assert.Equal(0, Run("1", out string output));
      Assert.Contains("Exchange version = v2007", output);
      Assert.DoesNotContain("Exception", output);
      AssertAgentUninstalled();
    }

    [Fact]
    public void Exchange2003IsRefused()
    {
      Directory.Delete(Key(SNAPINS + "e2010"), true);
      // With the e2010 key gone, this setup value makes the program report v2003 and exit 1 before
      // any command runs.
      SetValue("software/microsoft/exchange/setup", "NewestBuild", "int", "6944");
      Assert.Equal(1, Run("1", out string output));
      Assert.Contains("Exchange version = v2003", output);
      Assert.DoesNotContain("Command =", output);
      Assert.Equal(m_agentsBefore, File.ReadAllText(m_agentsConfig));
    }

    [Fact]
    public void WithoutTransportRoleNothingRuns()
    {
      // Removing the transport service key makes the program report no transport role and exit 0
      // without running commands.
      Directory.Delete(Key("system/currentcontrolset/services/msexchangetransport"), true);
      Assert.Equal(0, Run("1", out string output));
      Assert.Contains("Exchange ROL transporte instalado = False", output);
      Assert.DoesNotContain("Command =", output);
      Assert.Equal(m_agentsBefore, File.ReadAllText(m_agentsConfig));
    }

    [Fact]
    public void WithoutArgumentFails()
    {
      Assert.Equal(1, Run("", out string output));
      Assert.Contains("Error parametros", output);
    }

    [Fact]
    public void AgentNotInstalledLogsEachErrorAndGoesOn()
    {
      // Only the rule agent is left, so Disable-TransportAgent and Uninstall-TransportAgent each
      // fail to find the target and log one error, yet the run still ends with End0 and exit code
      // 0.
      File.WriteAllText(m_agentsConfig, "<mtaAgents><agent name=\"Transport Rule Agent\" enabled=\"true\" /></mtaAgents>");
      Assert.Equal(0, Run("1", out string output));
      Assert.Equal(2, Regex.Matches(output, "Error count: 1").Count);
      Assert.Contains("Desinstalador Transporte - End0", output);
    }

    [Fact]
    public void UnknownVersionFailsToLoadTheSnapIn()
    {
      // No snap-in key is left, so the stub's AddPSSnapIn throws and the program exits 1 before
      // any command.
      Directory.Delete(Key(SNAPINS + "e2010"), true);
      Assert.Equal(1, Run("1", out string output));
      Assert.Contains("Exchange version = unknown", output);
      Assert.Contains("Exception = ", output);
      Assert.DoesNotContain("Command =", output);
      Assert.Equal(m_agentsBefore, File.ReadAllText(m_agentsConfig));
    }
  }
}
