/*
 * Records that carry the results of tunnel diagnosis and check runs. Each step has a kind, title,
 * optional target, a nullable outcome and duration in milliseconds, detail text and optional
 * output lines. Diagnosis steps can also carry a TunnelFix; check steps have the same shape
 * without it.
 */
using System.Collections.Generic;

namespace RDPConnManager.Models;

public sealed record TunnelDiagnosisStep(
    string        Kind,
    string        Title,
    string?       Target,
    bool?         Ok,
    int?          Ms,
    string?       Detail,
    List<string>? Lines = null,
    TunnelFix?    Fix   = null);

/// <summary>
/// A suggested change: the field to set, the value to put in it, a display label, and an optional
/// warning.
/// </summary>
public sealed record TunnelFix(string Field, string Value, string Label, string? Warning = null);

public sealed record TunnelCheckStep(
    string        Kind,
    string        Title,
    string?       Target,
    bool?         Ok,
    int?          Ms,
    string?       Detail,
    List<string>? Lines = null);
