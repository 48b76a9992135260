/*
 * Defines the shapes for client error reporting: ClientErrorReport is one immutable report with a
 * time, app version, location, text and an optional machine name. ClientErrorGroup gathers
 * repeated errors with first and last sighting, a count, and the versions, users and machines
 * involved.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using RDPConnManager.Localization;

namespace RDPConnManager.Models;

public sealed record ClientErrorReport(
    string At, string Version, string Where, string Text, string? Machine = null);

public sealed class ClientErrorGroup
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public string Where { get; set; } = "";
    public string Location { get; set; } = "";
    public string FirstSeen { get; set; } = "";
    public string LastSeen { get; set; } = "";
    public int Count { get; set; }
    public List<string> Versions { get; set; } = [];
    public List<string> Users { get; set; } = [];
    public List<string> Machines { get; set; } = [];
    public string Sample { get; set; } = "";
}
