/*
 * Keeps two parallel sets of annotation groups, sketches and comments, and each accessor picks one
 * set by a bool flag so callers can handle either kind through one code path. Each kind has its
 * own active group id, next-id counter, layer map and list of removed entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoSketchingTool;

/// <summary>Sketch and comment annotation groups, each kind with its own active group.</summary>
internal sealed class AnnotationGroupState
{
    public List<AnnotationGroup> Sketches = [];
    public List<AnnotationGroup> Comments = [];
    public int ActiveSketch, ActiveComment;
    public bool ActiveOnly = true, NewGroup = true, HideUsed = true;
    internal int NextSketch = 1, NextComment = 1;
    internal readonly Dictionary<int, int> SketchLayers = [];
    internal readonly Dictionary<int, int> CommentLayers = [];
    internal readonly List<Dictionary<string, object?>> GoneSketches = [];
    internal readonly List<Dictionary<string, object?>> GoneComments = [];
    internal Guid SketchParent, CommentParent;
    internal bool Pending;

    /// <summary>
    /// Every accessor takes true for the comment set and false for the sketch set; new members
    /// should keep that convention.
    /// </summary>
    internal List<AnnotationGroup> Groups(bool comment) => comment ? Comments : Sketches;
    internal Dictionary<int, int> Layers(bool comment) => comment ? CommentLayers : SketchLayers;
    internal List<Dictionary<string, object?>> Gone(bool comment) => comment ? GoneComments : GoneSketches;
    internal int Active(bool comment) => comment ? ActiveComment : ActiveSketch;
    internal void SetActive(bool comment, int id) { if (comment) ActiveComment = id; else ActiveSketch = id; }
    /// <summary>
    /// Returns the first group with that id, or null if there is none; ids are not checked for
    /// uniqueness here.
    /// </summary>
    internal AnnotationGroup? Find(bool comment, int id) => Groups(comment).FirstOrDefault(g => g.Id == id);
}

/// <summary>A named group of sketches or comments.</summary>
internal sealed class AnnotationGroup
{
    public int Id;
    public Guid LayerId;
    public string? Title;
    /// <summary>
    /// For Id 7 with a null, empty or whitespace Title, Name is "Group 7".
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Title) ? "Group " + Id : Title!;
    public int LayerIndex = -1;
    public bool Visible = true;
    public bool Context = true;
}
