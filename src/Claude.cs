#nullable disable

using System;
using System.Collections.Generic;

using Rhino;
using Rhino.UI;

namespace RhinoSketchingTool
{
  /// <summary>How a session is started.</summary>
  internal sealed class Launch
  {
    /// <summary>
    /// The program and its arguments, one element each.
    /// </summary>
    public string[] Command;
    public string Folder;
    public string SystemPrompt = "";

    /// <summary>Empty meaning the account's own default.</summary>
    public string Model = "";

    /// <summary>Empty meaning the default mode a session starts under.</summary>
    public string Mode = "";

    /// <summary>Empty when there is no server to name.</summary>
    public string McpUrl = "";

    /// <summary>Empty meaning the model's own default.</summary>
    public string Effort = "";
    /// <summary>
    /// Filled by the caller. The list itself can't be replaced.
    /// </summary>
    public readonly List<string> DisallowedTools = new List<string>();
  }

  /// <summary>Who the CLI is signed in as, and on which plan.</summary>
  internal sealed class Account
  {
    /// <summary>
    /// Three states: signed in, signed out, or not yet set.
    /// </summary>
    public bool? SignedIn;
    public string Email = "";
    public string Plan = "";
  }

  /// <summary>One model the CLI can be told to use by alias.</summary>
  internal sealed class ModelChoice
  {
    /// <summary>
    /// The alias passed to the CLI, while Resolved holds what it maps to.
    /// </summary>
    public string Value;
    public string Label;
    public string Description;
    public string Resolved;
    public bool IsDefault;
    public string DefaultEffort = "";
    public List<string> Efforts = new List<string>();
  }

  /// <summary>
  /// Raised when a session cannot be started, with a message for the user.
  /// </summary>
  internal sealed class LaunchException : Exception
  {
    public LaunchException(string message) : base(message) { }
  }
}
