/*
 * Holds the application's settings as a nested class of read-write properties. Each property gets
 * its default from an initializer, so a newly constructed instance already carries every default
 * and needs no separate setup step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Media;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Data.SqlClient;
using InputBinding = System.Windows.Input.InputBinding;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>Ustawienia aplikacji.</summary>
    public sealed partial class Settings
    {
        /// <summary>
        /// Defaults to true, and like the other flags it keeps that value until something assigns
        /// it.
        /// </summary>
        public bool TrustCert { get; set; } = true;
        /// <summary>
        /// Uses the default string comparer, so keys are case-sensitive, unlike GitHubDeclined.
        /// Server names that differ only in case get separate entries.
        /// </summary>
        public Dictionary<string, string> LastDatabases { get; set; } = new(); // serwer → ostatnia baza
        /// <summary>
        /// Defaults are 10000 here and 300 for Timeout, and the auto-properties enforce no range on
        /// either number.
        /// </summary>
        public int MaxRows { get; set; } = 10000;
        public int Timeout { get; set; } = 300;
        /// <summary>
        /// The two zoom factors start at 1.0, and the editor font size starts at 13.5.
        /// </summary>
        public double ResultsZoom { get; set; } = 1.0;
        public double EditorFontSize { get; set; } = 13.5;
        public double UiZoom { get; set; } = 1.0;
        /// <summary>Daty w eksporcie XLSX jako daty (inaczej tekst).</summary>
        public bool XlDates { get; set; } = true;
        /// <summary>Sprawdzanie aktualizacji przy starcie.</summary>
        public bool CheckUpdates { get; set; } = true;
        /// <summary>Podkreślanie linii z zastrzeżeniami składni.</summary>
        public bool SyntaxCheck { get; set; } = true;
        /// <summary>Samouczek przy starcie.</summary>
        public bool ShowTutorial { get; set; } = true;
        /// <summary>Repozytoria, dla których odrzucono propozycję GitHuba.</summary>
        public HashSet<string> GitHubDeclined { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Backup wiersza przed UPDATE/DELETE w edytorze wyników.</summary>
        public bool RowBackup { get; set; } = true;
    }
}
