/*
 * Named, collapsible favorites group holding ordered item ids; its default Id is a fresh
 * 32-hex-digit Guid.
 */
using System;
using System.Collections.Generic;

namespace RDPConnManager.Data;

public sealed class FavoriteGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = new List<string>();
    public bool Collapsed { get; set; }
}
