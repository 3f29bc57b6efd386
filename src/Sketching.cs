/*
 * Declares the contract for a chat session: events, read-only state such as the transcript, model
 * and account, and operations to send messages, switch model, mode or effort, answer requests,
 * manage sign-in and poll. It also holds a toolbar dock enum.
 */
using System;

namespace RhinoSketchingTool;

internal interface IChatSession
{
    event Action<bool> TurnCompleted;
    Transcript Transcript { get; }
    string Model { get; }
    string Version { get; }
    bool MissingCli { get; set; }
    Account Account { get; }
    System.Collections.Generic.List<ModelChoice> Models { get; }
    string Mode { get; }
    bool SigningIn { get; }
    string Status { get; }
    string ConversationId { get; }
    void Warm();
    /// <summary>
    /// Attachments and context are optional and default to null; the bool result is left to the
    /// implementation.
    /// </summary>
    bool Send(string text, System.Collections.Generic.IReadOnlyList<ChatAttachment> attachments = null, string context = null);
    void Interrupt();
    void SetModel(string value);
    void SetMode(string value);
    void SetEffort(string value);
    void Answer(string requestId, string decision);
    void Reset();
    void Resume(string id);
    void Close();
    void SignIn();
    void SignOut();
    bool Poll(int budget = 400);
}

/// <summary>
/// Members have explicit, non-contiguous values, so any code that stores or compares them as
/// integers depends on these exact numbers.
/// </summary>
internal enum ToolbarDock { Top = 1, Left = 3, Right = 4, Bottom = 6, Floating = 8 }
