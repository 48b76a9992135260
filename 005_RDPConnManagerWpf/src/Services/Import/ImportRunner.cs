using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>Planned result of an import: nodes to save, nodes to delete, counts and the target folder.</summary>
public sealed record ImportPlan(
   List<ConnectionNode> Nodes,
   List<ConnectionNode> Deletions,
   int Created,
   int Updated,
   string FolderId);

/// <summary>Runs a network scan, plans the import and saves the resulting nodes.</summary>
public static class ImportRunner
{
   /// <summary>Scans a range through the API server and parses the result.</summary>
   public static ImportList Scan(IMainHost host, ConnectionNode scope, string range, bool reverseDns)
   {
      // Scanning needs the API server; without it the call fails before any network work.
      var api = host.Api ?? throw new InvalidOperationException(ImportTexts.ScanNeedsApi);
      try
      {
         var payload = api.ScanNetwork(scope.Id, range, reverseDns);
         return ImportParser.Scan(payload.GetRawText());
      }
      // The server is too old to know the scan method.
      catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex))
      {
         // Rethrown with a readable text while the original error stays as inner exception.
         throw new InvalidOperationException(ImportTexts.ScanOldServer, ex);
      }
   }

   /// <summary>Turns the selected matches into new, updated and deleted nodes.</summary>
   public static ImportPlan Plan(IEnumerable<ImportMatch> selected, ImportList list, string parentId,
      string? newFolderName, string? credentialId, int firstSortOrder, DateTime now)
   {
      var nodes = new List<ConnectionNode>();
      var deletions = new List<ConnectionNode>();
      var matches = selected.ToList();

      // A new folder is made only when there is something new to put in it.
      var folderId = parentId;
      // Only new matches go into the new folder, so updates or deletions alone never create an
      // empty folder.
      if (!string.IsNullOrWhiteSpace(newFolderName) && matches.Any(m => m.Status == ImportStatus.New))
      {
         var folder = ServerImport.NewFolder(parentId, newFolderName!);
         // The folder takes the first sort order in the parent; the counter then restarts at zero
         // for its children.
         folder.SortOrder = firstSortOrder++;
         nodes.Add(folder);
         folderId = folder.Id;
         firstSortOrder = 0;
      }

      var created = 0;
      var updated = 0;
      foreach (var match in matches)
      {
         switch (match.Status)
         {
            case ImportStatus.New:
               // Give each new node its own sort order so they keep the scan order.
               var fresh = ServerImport.NewConnection(match, list, folderId, credentialId, now);
               fresh.SortOrder = firstSortOrder++;
               nodes.Add(fresh);
               created++;
               break;
            case ImportStatus.AddressChanged:
               // Updates with any missing part are skipped and not counted.
               if (match.Node is { } node && match.Candidate is { } candidate && match.Address != null)
               {
                  nodes.Add(ServerImport.WithAddress(node, match.Address, list, candidate.Key));
                  updated++;
               }

               break;
            case ImportStatus.Missing:
               if (match.Node is { } gone)
               {
                  deletions.Add(gone);
               }

               break;
         }
      }

      return new ImportPlan(nodes, deletions, created, updated, folderId);
   }

   /// <summary>Writes the plan through the API server, or to the local store when there is none, and audits it.</summary>
   public static void Save(IMainHost host, ImportPlan plan, string summary, string sourceKey)
   {
      // Deletions are handled separately, so a plan that only removes nodes still writes nothing
      // here.
      if (plan.Nodes.Count > 0)
      {
         if (host.Api is { } api)
         {
            try
            {
               // The bulk method is expected to audit on the server, so no local audit follows it.
               api.ImportNodes(plan.Nodes, summary);
            }
            // Older servers: save one node at a time and audit once.
            catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex))
            {
               foreach (var node in plan.Nodes)
               {
                  api.Upsert(node);
               }

               host.Db.Audit("import", plan.FolderId, summary);
            }
         }
         else
         {
            host.Db.Store.UpsertMany(plan.Nodes);
            host.Db.Audit("import", plan.FolderId, summary);
         }
      }

      if (plan.Deletions.Count > 0)
      {
         // Deletions go through the session's store, which is the API server's when one is connected.
         host.Db.Store.Delete(plan.Deletions.Select(n => n.Id).ToList());
         host.Db.Audit("import.delete", plan.FolderId,
            ImportTexts.DeletedAudit(sourceKey, plan.Deletions.Count) + " " +
            string.Join(", ", plan.Deletions.Select(n => n.Name)).Truncate(700));
      }
   }

   /// <summary>
   /// Keeps the audit text bounded: 700 characters plus an ellipsis at most, for example a
   /// 900-character name list becomes 701 characters.
   /// </summary>
   private static string Truncate(this string text, int length)
      => text.Length <= length ? text : text[..length] + "…";
}
