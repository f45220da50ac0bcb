// Stand-in for Windows PowerShell with the Exchange management snap-in: snap-ins registered in
// the registry, and the snap-in's Disable-TransportAgent and Uninstall-TransportAgent working on
// the agents.config of the Exchange installation, with only the members that src/Program.cs calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace System.Management.Automation.Runspaces
{
  public class RunspaceConfiguration
  {
    public static RunspaceConfiguration Create()
    {
      return new RunspaceConfiguration();
    }

    public void AddPSSnapIn(string name, out PSSnapInException warning)
    {
      // Windows PowerShell registers each installed snap-in under this key.
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellSnapIns\\" + name))
      {
        if (key == null)
        {
          throw new ArgumentException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
        }
      }
      warning = null;
    }
  }

  public static class RunspaceFactory
  {
    public static Runspace CreateRunspace(RunspaceConfiguration configuration)
    {
      return new Runspace();
    }
  }

  public class Runspace
  {
    public void Open()
    {
    }

    public Pipeline CreatePipeline()
    {
      return new Pipeline();
    }

    public void Close()
    {
    }
  }

  public class Command
  {
    internal readonly string m_text;

    public Command(string command, bool isScript)
    {
      m_text = command;
    }
  }

  public class PipelineReader<T>
  {
    internal readonly Queue<T> m_items = new Queue<T>();

    public int Count => m_items.Count;

    public T Read()
    {
      return m_items.Dequeue();
    }
  }

  public class Pipeline : IDisposable
  {
    public List<Command> Commands { get; } = new List<Command>();
    public PipelineReader<object> Error { get; } = new PipelineReader<object>();
    public PipelineReader<PSObject> Output { get; } = new PipelineReader<PSObject>();

    // Runs each command's script text: the command's name, then -Identity "<agent>"; other
    // parameters are accepted and have no effect. The input is not read.
    public Collection<PSObject> Invoke(IEnumerable input)
    {
      foreach (Command command in Commands)
      {
        string name = command.m_text.Split(' ')[0];
        if ((name != "Disable-TransportAgent") && (name != "Uninstall-TransportAgent"))
        {
          throw new InvalidOperationException("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
        }
        string identity = Regex.Match(command.m_text, "-Identity \"([^\"]*)\"").Groups[1].Value;

        // Exchange keeps its transport agents in this file, one <agent name="…" enabled="…"/> each.
        string path = Path.Combine(Environment.GetEnvironmentVariable("ExchangeInstallPath"), "TransportRoles", "Shared", "agents.config");
        XmlDocument agents = new XmlDocument();
        agents.Load(path);
        XmlElement agent = null;
        foreach (XmlElement element in agents.GetElementsByTagName("agent"))
        {
          if (element.GetAttribute("name") == identity)
          {
            agent = element;
          }
        }
        if (agent == null)
        {
          Error.m_items.Enqueue("Failed to find the transport agent \"" + identity + "\".");
          continue;
        }
        if (name == "Disable-TransportAgent")
        {
          agent.SetAttribute("enabled", "false");
        }
        else
        {
          agent.ParentNode.RemoveChild(agent);
        }
        agents.Save(path);
      }
      return new Collection<PSObject>();
    }

    public void Dispose()
    {
    }
  }
}
