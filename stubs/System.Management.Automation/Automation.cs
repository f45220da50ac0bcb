// Stand-in for Windows PowerShell with the Exchange management snap-in: the objects that a
// pipeline hands back, with only the members that src/Program.cs calls.
using System;
using System.Collections.Generic;

namespace System.Management.Automation
{
  public class PSObject
  {
    public List<PSPropertyInfo> Properties { get; } = new List<PSPropertyInfo>();
  }

  public class PSPropertyInfo
  {
    public string Name { get; }
    public object Value { get; }
  }

  public class PSSnapInException : Exception
  {
  }
}
