using System.Data;

namespace SqlManager.Tests;

public class BackupStoreTests
{
    [Fact]
    public void A_result_table_backed_up_and_restored_names_the_real_columns()
    {
        // ReadTable names result columns c0, c1, … and keeps the real name in Caption.
        var table = new DataTable("Wynik 1");
        table.Columns.Add("c0", typeof(int)).Caption = "Id";
        table.Columns.Add("c1", typeof(string)).Caption = "Nazwa";
        table.Rows.Add(7, "Zamówienie");

        // Save stores the backup; the finally block removes it again.
        var backup = BackupStore.Save(new RowBackup { Database = "Test", Table = "dbo.Orders", Statement = "DELETE", Sql = "DELETE FROM dbo.Orders" }, table);
        try
        {
            var script = BackupRestore.Generate(backup, BackupStore.LoadRows(backup), null);

            // Restore must use each column's Caption, not the c0/c1 placeholder names.
            Assert.Contains("[Id], [Nazwa]", script);
            Assert.DoesNotContain("[c0]", script);
        }
        finally { BackupStore.Delete(backup); }
    }
}
