/*
 * Removes a building either softly, by clearing its active flag, or permanently, by erasing every
 * row that belongs to it along with the files those rows point to. Permanent deletion runs in a
 * fixed order: read the name, take a backup, collect file paths, delete rows in one transaction,
 * then remove files and write an audit entry. The paths must be read before the transaction
 * because the rows that hold them are deleted inside it.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using eZajednica.Services;

namespace eZajednica.Data;

/// <summary>
/// Sigurno brisanje i deaktivacija zgrade uz sigurnosni backup i čišćenje povezanih datoteka.
/// </summary>
public static class BuildingDeletionService
{
    /// <summary>
    /// Only flips is_active to 0 and records an audit entry, so the building row and all its
    /// related data remain in the database.
    /// </summary>
    public static void Deactivate(long buildingId)
    {
        Database.Execute("UPDATE buildings SET is_active=0 WHERE id=$id", new SqliteParameter("$id", buildingId));
        Database.Audit("DEACTIVATE", "Building", buildingId, "Deaktivirana stambena zajednica");
    }

    public static void DeletePermanently(long buildingId)
    {
        // The name is read while the row still exists; it labels the backup and appears in the
        // final audit message.
        string name = Convert.ToString(Database.Scalar("SELECT name FROM buildings WHERE id=$id", new SqliteParameter("$id", buildingId))) ?? $"building_{buildingId}";
        // The backup is taken before any row is touched, so a full copy exists even if the later
        // steps fail.
        DatabaseSafetyService.CreatePreDeleteBackup(name);
        var files = new List<string>();
        // Each query yields only non-blank paths; the list may contain duplicates, which are
        // removed when the files are deleted.
        files.AddRange(Database.Query("SELECT file_path FROM documents WHERE building_id=$id", new SqliteParameter("$id", buildingId)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["file_path"])).Where(x => !string.IsNullOrWhiteSpace(x)));
        // In this UNION ALL, SQLite names the result column after the first SELECT, so
        // document_path values are also read as file_path.
        files.AddRange(Database.Query("SELECT v.file_path FROM document_versions v JOIN documents d ON d.id=v.document_id WHERE d.building_id=$id UNION ALL SELECT h.document_path FROM maintenance_history h JOIN maintenance_plans p ON p.id=h.maintenance_plan_id WHERE p.building_id=$id", new SqliteParameter("$id", buildingId)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["file_path"])).Where(x => !string.IsNullOrWhiteSpace(x)));
        files.AddRange(Database.Query("SELECT a.file_path FROM service_request_attachments a JOIN service_requests s ON s.id=a.service_request_id WHERE s.building_id=$id", new SqliteParameter("$id", buildingId)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["file_path"])).Where(x => !string.IsNullOrWhiteSpace(x)));
        files.AddRange(Database.Query("SELECT a.file_path FROM contract_attachments a JOIN contracts c ON c.id=a.contract_id WHERE c.building_id=$id", new SqliteParameter("$id", buildingId)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["file_path"])).Where(x => !string.IsNullOrWhiteSpace(x)));
        files.AddRange(Database.Query("SELECT a.file_path FROM invoice_attachments a JOIN invoices i ON i.id=a.invoice_id WHERE i.building_id=$id", new SqliteParameter("$id", buildingId)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["file_path"])).Where(x => !string.IsNullOrWhiteSpace(x)));
        using var cn = new SqliteConnection(Database.ConnectionString);
        cn.Open();
        // Foreign keys are enforced on this connection, which is why the deletes below go from
        // child tables to parent tables. If a parent row were removed while children still refer
        // to it, the statement would throw.
        using (var pragma = cn.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON;"; pragma.ExecuteNonQuery(); }
        using var tx = cn.BeginTransaction();
        // Each statement binds the same $id and runs on this connection inside the open
        // transaction.
        void Exec(string sql) { using var cmd = new SqliteCommand(sql, cn, tx); cmd.Parameters.AddWithValue("$id", buildingId); cmd.ExecuteNonQuery(); }
        // Allocations that point at this building's payments or charges are removed first, because
        // payments and charges are deleted near the end.
        Exec("DELETE FROM payment_allocations WHERE payment_id IN (SELECT id FROM payments WHERE building_id=$id) OR charge_id IN (SELECT id FROM charges WHERE building_id=$id)");
        Exec("DELETE FROM opening_balance_units WHERE opening_balance_id IN (SELECT id FROM opening_balances WHERE building_id=$id) OR unit_id IN (SELECT id FROM units WHERE building_id=$id)");
        Exec("DELETE FROM meeting_votes WHERE decision_id IN (SELECT d.id FROM decisions d JOIN meetings m ON m.id=d.meeting_id WHERE m.building_id=$id) OR attendee_id IN (SELECT a.id FROM meeting_attendees a JOIN meetings m ON m.id=a.meeting_id WHERE m.building_id=$id)");
        Exec("DELETE FROM decisions WHERE meeting_id IN (SELECT id FROM meetings WHERE building_id=$id)");
        Exec("DELETE FROM meeting_attendees WHERE meeting_id IN (SELECT id FROM meetings WHERE building_id=$id)");
        Exec("DELETE FROM meetings WHERE building_id=$id");
        Exec("DELETE FROM service_request_history WHERE service_request_id IN (SELECT id FROM service_requests WHERE building_id=$id)");
        Exec("DELETE FROM service_request_attachments WHERE service_request_id IN (SELECT id FROM service_requests WHERE building_id=$id)");
        Exec("DELETE FROM service_requests WHERE building_id=$id");
        Exec("DELETE FROM document_versions WHERE document_id IN (SELECT id FROM documents WHERE building_id=$id)");
        Exec("DELETE FROM documents WHERE building_id=$id");
        Exec("DELETE FROM contract_history WHERE contract_id IN (SELECT id FROM contracts WHERE building_id=$id)");
        Exec("DELETE FROM contract_attachments WHERE contract_id IN (SELECT id FROM contracts WHERE building_id=$id)");
        Exec("DELETE FROM contracts WHERE building_id=$id");
        Exec("DELETE FROM invoice_attachments WHERE invoice_id IN (SELECT id FROM invoices WHERE building_id=$id)");
        // Expenses are matched both by building and by invoice, so this building's invoices can be
        // deleted in the next step.
        Exec("DELETE FROM expenses WHERE building_id=$id OR invoice_id IN (SELECT id FROM invoices WHERE building_id=$id)");
        Exec("DELETE FROM invoices WHERE building_id=$id");
        Exec("DELETE FROM maintenance_history WHERE maintenance_plan_id IN (SELECT id FROM maintenance_plans WHERE building_id=$id)");
        Exec("DELETE FROM maintenance_plans WHERE building_id=$id");
        Exec("DELETE FROM supplier_buildings WHERE building_id=$id");
        Exec("DELETE FROM accounting_period_history WHERE building_id=$id");
        Exec("DELETE FROM accounting_periods WHERE building_id=$id");
        Exec("DELETE FROM calendar_events WHERE building_id=$id");
        Exec("DELETE FROM charge_rules WHERE building_id=$id");
        Exec("DELETE FROM building_timeline WHERE building_id=$id");
        Exec("DELETE FROM opening_balances WHERE building_id=$id");
        Exec("DELETE FROM charges WHERE building_id=$id");
        Exec("DELETE FROM payments WHERE building_id=$id");
        // Ownerships are reached through units, so they must go before the units themselves.
        Exec("DELETE FROM ownerships WHERE unit_id IN (SELECT id FROM units WHERE building_id=$id)");
        Exec("DELETE FROM units WHERE building_id=$id");
        Exec("DELETE FROM entrances WHERE building_id=$id");
        // Recent items and favorites are matched by entity type and id rather than by a
        // building_id column.
        Exec("DELETE FROM recent_items WHERE entity_type='building' AND entity_id=$id");
        Exec("DELETE FROM user_favorites WHERE entity_type='building' AND entity_id=$id");
        Exec("DELETE FROM buildings WHERE id=$id");
        // Nothing is saved until this commit. If any statement throws first, the transaction is
        // disposed without committing and every row remains.
        tx.Commit();
        // Files are deleted only after the commit, so a failed transaction leaves them untouched.
        // Paths are compared case-insensitively, and a file that is missing or cannot be deleted
        // is skipped without error.
        foreach (var f in files.Distinct(StringComparer.OrdinalIgnoreCase))
            try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
        // The audit entry is written last, after both the rows and the files have been removed.
        Database.Audit("DELETE", "Building", buildingId, $"Trajno obrisana stambena zajednica '{name}' i svi povezani podaci");
    }
}
