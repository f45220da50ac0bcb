/*
 * Removes a mail transport agent from the local Exchange transport server by running Exchange
 * PowerShell cmdlets in an in-process runspace. It logs to the console and returns 0 or 1 as the
 * exit code. Main first checks the registry for the transport service, then works out the Exchange
 * version from the snap-in and setup keys. Both results are kept in static fields that the command
 * runner later reads to choose a snap-in, so detection must run before EjecutarComandosExchange.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;


namespace DesinstaladorTrasporte
{
  // --------------------------------------------------------------------------
  // Desinstalador del agente de Trasporte de correo
  //
  // Objetivo
  // Desinstalar el componente de ROL de Transporte mediante Powershell.
  //
  class Program
  {
    // Constants
    private const Int32 EXIT_SUCCESS = 0;
    private const Int32 EXIT_FAILURE = 1;
    private const string HKLM = "HKEY_LOCAL_MACHINE\\";
    private const string TRANSPORTAGENT = "Panda Security for Exchange Servers Routing Agent";
    private const string POWERSHELL2007 = "Microsoft.Exchange.Management.PowerShell.Admin";
    private const string POWERSHELL2010 = "Microsoft.Exchange.Management.PowerShell.E2010";
    private const string EXCHANGE_TRANPORTE64_SERVICE = "MSExchangeTransport";
    /// <summary>
    /// Registry.GetValue takes a full key path starting with a root hive name, so every key
    /// constant is built on the HKLM prefix.
    /// </summary>
    private const string KEY_POWERSHELL2010 = HKLM + "SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellSnapIns\\" + POWERSHELL2010;
    private const string KEY_POWERSHELL2007 = HKLM + "SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellSnapIns\\" + POWERSHELL2007;
    private const string KEY_EXCHANGE_SETUP = HKLM + "SOFTWARE\\Microsoft\\Exchange\\Setup";
    private const string KEY_EXCHANGE_MSEXCHANGETRANSPORT = HKLM + "SYSTEM\\CurrentControlSet\\Services\\" + EXCHANGE_TRANPORTE64_SERVICE;
    private const string VALUE_NEWESTBUILD = "NewestBuild";
    private const string VALUE_VERSION = "Version";
    private const string VALUE_IMAGEPATH = "ImagePath";

    enum ExchangeVersion
    {
    unknown = 0,
    v2003,
    v2007,
    v2010
    };

    /// <summary>
    /// Stays at its default, unknown, when the transport service is not found, because version
    /// detection runs only when Exchange is installed.
    /// </summary>
    static ExchangeVersion m_versionExchange;
    static Boolean m_ExchangeInstalado;

    // Main entry point
    static Int32 Main(string[ ] args)
    {
      Output("Desinstalador Transporte - Begin");

      // Exactly one argument is required; with zero or two arguments the tool stops before reading
      // the registry.
      if (args.GetLength(0) != 1)
      {
        Output("Desinstalador Transporte - Error parametros EXIT_FAILURE");
        return EXIT_FAILURE;
      }

      // Starts as failure so that an exception anywhere in the try block leaves the exit code at
      // 1.
      Int32 iResult = EXIT_FAILURE;

      try
      {
        m_ExchangeInstalado = EstaExchangeInstalado();

        if (m_ExchangeInstalado)
        {
          GetVersionExchange(out m_versionExchange);
        }

        // A v2003 result exits with failure without running any command; unknown continues and is
        // later treated like 2010 by the runner.
        if (m_versionExchange == ExchangeVersion.v2003)
        {
          return EXIT_FAILURE;
        }

        bool bRetVal = true;
        string strCommand;
        StringCollection commands;

        // When the transport service is absent nothing is run and bRetVal stays true, so the tool
        // reports success.
        if (m_ExchangeInstalado)
        {
          //Añadir comandos para desactivar y desinstalar la ROL de transporte.

          GetCommandDesactivar(out strCommand);

          // Disable is added before uninstall, and the runner keeps the collection order, so the
          // agent is disabled first.
          commands = new StringCollection();
          commands.Add(strCommand);

          GetCommandDesinstalar(out strCommand);
          commands.Add(strCommand);

          bRetVal = EjecutarComandosExchange(commands);
        }
        iResult = bRetVal ? EXIT_SUCCESS : EXIT_FAILURE;
      }
      catch (Exception ex)
      {
        Output("Exception = " + ex.Message);
      }

      // The exit code is appended without a separator, for example "Desinstalador Transporte -
      // End0".
      Output("Desinstalador Transporte - End" + iResult);

      return iResult;
    }

    //
    // Ejecutar
    //
    static Boolean EjecutarComando(string Process, string Parameters)
    {
      // The result reflects only whether Process.Start launched the process; the child's exit code
      // is not read. Standard output is read to its end before it is logged, which blocks until
      // the child closes its output stream.
      Boolean bRetVal = false;
      try
      {
        Output("Process = " + Process);
        Output("Parameters = " + Parameters);
        ProcessStartInfo psi = new ProcessStartInfo(Process, Parameters);
        psi.RedirectStandardOutput = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;

        Process p = new Process();
        p.StartInfo = psi;

        bRetVal = p.Start();

        string strOutput = p.StandardOutput.ReadToEnd();

        Output(strOutput);
      }
      catch (Exception ex)
      {
        Output("Exception = " + ex.Message);
        bRetVal = false;
      }

      return bRetVal;
    }

    static void GetCommandDesinstalar(out string Command)
    {
      // Comando Powershell para desinstalar la ROL de transporte
      Command = "Uninstall-TransportAgent -Identity \"" + TRANSPORTAGENT + "\" -confirm:$false";
    }

    static void GetCommandDesactivar(out string Command)
    {
      // Comando Powershell para desactivar la ROL de transporte
      Command = "Disable-TransportAgent -Identity \"" + TRANSPORTAGENT + "\" -confirm:$false";
    }

    /// <summary>
    /// Probes in order: the 2010 snap-in key, the 2007 snap-in key, then the setup NewestBuild
    /// value. The first match wins, so a machine with both snap-ins registered is reported as
    /// v2010.
    /// </summary>
    static void GetVersionExchange(out ExchangeVersion version)
    {
      // se busca si existe alguna manera de detectar la version concreta que está instalada.

      string value = (string)Registry.GetValue(KEY_POWERSHELL2010, VALUE_VERSION, "error");
      // GetValue returns null when the key is missing and the default "error" when the key exists
      // without the value, so both mean not found.
      if ((value != null) && (value != "error"))
      {
        version = ExchangeVersion.v2010;
      }
      else
      {
        value = (string)Registry.GetValue(KEY_POWERSHELL2007, VALUE_VERSION, "error");
        if ((value != null) && (value != "error"))
        {
          version = ExchangeVersion.v2007;
        }
        else
        {
          // A missing NewestBuild leaves 0, which falls through to unknown; only the exact value
          // 6944 gives v2003.
          int newestbuild = 0;
          object valueInt = Registry.GetValue(KEY_EXCHANGE_SETUP, VALUE_NEWESTBUILD, null);
          if (valueInt != null)
          {
            newestbuild = (int)valueInt;
          }
          if (newestbuild == 6944)
          {
            version = ExchangeVersion.v2003;
          }
          else
          {
            version = ExchangeVersion.unknown;
          }
        }
      }
      Output("Exchange version = " + version.ToString());
    }

    static Boolean EstaExchangeInstalado()
    {
      Boolean bRetVal = false;
      // The presence of the service's ImagePath value is the only test for an installed transport
      // role; its content is not examined.
      string value = (string)Registry.GetValue(KEY_EXCHANGE_MSEXCHANGETRANSPORT, VALUE_IMAGEPATH, "error");
      if ((value != null) && (value != "error"))
      {
        //Exchange esta instalado
        bRetVal = true;
      }

      Output("Exchange ROL transporte instalado = " + bRetVal);
      return bRetVal;

    }

    static Boolean EjecutarComandosExchange(StringCollection ExchangeCommands)
    {
      Boolean bRetVal = true;

      // Create the runspace configuration
      try
      {
        // Get the runspace configuration object
        RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
        // Load the Exchange PowerShell base snap-in
        PSSnapInException snapInException = null;

        // Any version other than v2007, including unknown, loads the 2010 snap-in.
        if (m_versionExchange == ExchangeVersion.v2007)
        {
          rsConfig.AddPSSnapIn(POWERSHELL2007, out snapInException);
        }
        else
        {
          rsConfig.AddPSSnapIn(POWERSHELL2010, out snapInException);
        }

        Runspace rs = RunspaceFactory.CreateRunspace(rsConfig);
        // One runspace is opened for all commands, so the snap-in loads once. Each command gets
        // its own pipeline.
        rs.Open();

        Pipeline pipeline = null;
        Command command;
        ICollection<PSObject> out_list;
        foreach (string PSCommand in ExchangeCommands)
        {
          // With isScript set to true, the whole string, parameters included, is parsed as script
          // text rather than taken as a bare cmdlet name.
          command = new Command(PSCommand, isScript: true);
          Output("Command = " + PSCommand);
          // Errors from a single command are caught here and only logged. A failed disable
          // therefore still lets the uninstall run, and the method still returns true.
          try
          {
            pipeline = rs.CreatePipeline();

            pipeline.Commands.Add(command);

            //execute the script
            out_list = pipeline.Invoke(PSCommand);

            // call a method on the error pipe to get errors 
            PipelineReader<object> error = pipeline.Error;
            // Only the count and the first error record are printed; the output block below does
            // the same for results.
            if ((error != null) && (error.Count > 0))
            {
              Output("Error count: " + error.Count.ToString());
              Output(error.Read().ToString());
            }
            // call a method on the output pipe to get pipeline results 
            PipelineReader<PSObject> outputReader = pipeline.Output;
            if ((outputReader != null) && (outputReader.Count > 0))
            {
              Output("Output count: " + outputReader.Count.ToString());
              Output(outputReader.Read().ToString());
            }

            // loop through each output object item
            foreach (PSObject Item in out_list)
            {
              // read property by property
              foreach (PSPropertyInfo psproperty in Item.Properties)
              {
                Output(psproperty.Name + " = " + psproperty.Value);
              }
            }

          }
          catch (Exception ex)
          {
            Output("Exception = " + ex.Message);
          }
          finally
          {
            // Disposing in finally frees the pipeline even when Invoke throws. Setting it to null
            // means a later failure in CreatePipeline does not dispose an already disposed
            // pipeline.
            if (pipeline != null)
            {
              pipeline.Dispose();
              pipeline = null;
            }
          }

          command = null;
        }

        rs.Close();
      }
      catch (Exception ex)
      {
        Output("Exception = " + ex.Message);
        // Only failures outside the per-command handler, such as loading the snap-in or opening
        // the runspace, make the method return false.
        bRetVal = false;
      }

      return bRetVal;
    }

    static void Output(string MessageString)
    {
      Console.WriteLine(MessageString);
    }
  }
}
