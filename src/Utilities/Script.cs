/*
 * Prints two fixed lines to the console when FormatDemo is first used: its static constructor
 * writes one, then stores a second format and prints it back through Script.FormatLine, which only
 * returns FirstCaseFormat.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Script
{
  /// <summary>
  /// Reading this first triggers FormatDemo's static constructor, so both lines print before the
  /// value returns.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Value)]
  internal static PrintfFormat<Unit, TextWriter, Unit, Unit> FormatLine => ((Utilities.FormatDemo.FirstCaseFormat));
}

namespace Utilities
{
  internal static class FormatDemo
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly PrintfFormat<Microsoft.FSharp.Core.Unit, TextWriter, Microsoft.FSharp.Core.Unit, Unit> FirstCaseFormat;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int Sequence;
    static FormatDemo()
    {
      var _va = new PrintfFormat<Microsoft.FSharp.Core.Unit, TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("f2 called!");
      PrintfModule.PrintFormatLineToTextWriter<Microsoft.FSharp.Core.Unit>(Console.Out, _va);

      // Must be assigned before the next line, since Script.FormatLine reads this field back.
      FirstCaseFormat = new PrintfFormat<Microsoft.FSharp.Core.Unit, TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("first case");
      PrintfModule.PrintFormatLineToTextWriter<Microsoft.FSharp.Core.Unit>(Console.Out, Script.FormatLine);
    }
  }
}
