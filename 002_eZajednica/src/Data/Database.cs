/*
 * Sets up and serves the program's local SQLite database. Initialize runs the schema script, adds
 * columns that existing tables lack, back-fills unit payment codes, seeds reference and example
 * rows, and rehashes any password not yet in PBKDF2 form. After that the program goes through
 * Query, Scalar and Execute, and each of them opens its own connection from ConnectionString and
 * disposes it before returning, so no connection or transaction is shared between calls. Passwords
 * are stored as a four-part string written by HashPassword and parsed back by VerifyPassword, and
 * Audit writes its log row through Execute.
 */
using Microsoft.Data.Sqlite;
using System.Data;

namespace eZajednica.Data;

/// <summary>
/// Holds no mutable fields; everything it keeps lives in the database file, whose path is built
/// from the user's local application data folder.
/// </summary>
public static class Database
{
    /// <summary>
    /// Every statement is safe to rerun on each start. Tables, triggers and indexes use IF NOT
    /// EXISTS, and the seeded expense categories and settings use INSERT OR IGNORE, so rows already
    /// present keep their values: a user-set 'smtp_port' is not reset to '587'. Charges get insert,
    /// update and delete triggers and payments get insert and update triggers, each writing a
    /// json_object snapshot to financial_audit with user 'system'. Other triggers add a
    /// building_timeline row when a service request, meeting, maintenance plan or building-linked
    /// document is inserted.
    /// </summary>
    private const string Schema = """
CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY AUTOINCREMENT,username TEXT UNIQUE NOT NULL,password_hash TEXT NOT NULL,full_name TEXT NOT NULL,role TEXT NOT NULL,is_active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS buildings(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL,address TEXT NOT NULL,city TEXT,municipality TEXT,tax_id TEXT,registration_no TEXT,bank_account TEXT,bank_name TEXT,manager_name TEXT,manager_phone TEXT,manager_email TEXT,contract_from TEXT,contract_to TEXT,notes TEXT,is_active INTEGER NOT NULL DEFAULT 1,created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS entrances(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,label TEXT NOT NULL,address_note TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS units(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,entrance_id INTEGER,number TEXT NOT NULL,payment_reference_code TEXT,floor TEXT,type TEXT NOT NULL DEFAULT 'Stan',area REAL NOT NULL DEFAULT 0,ownership_share REAL NOT NULL DEFAULT 0,occupants INTEGER NOT NULL DEFAULT 0,status TEXT NOT NULL DEFAULT 'Aktivan',notes TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE RESTRICT,FOREIGN KEY(entrance_id) REFERENCES entrances(id) ON DELETE SET NULL);
CREATE TABLE IF NOT EXISTS persons(id INTEGER PRIMARY KEY AUTOINCREMENT,full_name TEXT NOT NULL,personal_id TEXT,address TEXT,city TEXT,phone TEXT,email TEXT,delivery_method TEXT DEFAULT 'Email',notes TEXT,is_active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS ownerships(id INTEGER PRIMARY KEY AUTOINCREMENT,unit_id INTEGER NOT NULL,person_id INTEGER NOT NULL,share REAL NOT NULL DEFAULT 100,valid_from TEXT,valid_to TEXT,is_primary INTEGER NOT NULL DEFAULT 1,FOREIGN KEY(unit_id) REFERENCES units(id) ON DELETE CASCADE,FOREIGN KEY(person_id) REFERENCES persons(id) ON DELETE RESTRICT);
CREATE TABLE IF NOT EXISTS charges(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,unit_id INTEGER,charge_date TEXT NOT NULL,due_date TEXT,category TEXT NOT NULL,description TEXT NOT NULL,amount REAL NOT NULL,status TEXT NOT NULL DEFAULT 'Otvoreno',reference_no TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id),FOREIGN KEY(unit_id) REFERENCES units(id));
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,unit_id INTEGER,payment_date TEXT NOT NULL,payer TEXT,description TEXT,amount REAL NOT NULL,reference_no TEXT,bank_statement_no TEXT,is_reversed INTEGER NOT NULL DEFAULT 0,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id),FOREIGN KEY(unit_id) REFERENCES units(id));
CREATE TABLE IF NOT EXISTS opening_balances(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,balance_date TEXT NOT NULL,bank_balance REAL NOT NULL DEFAULT 0,cash_balance REAL NOT NULL DEFAULT 0,reserve_balance REAL NOT NULL DEFAULT 0,supplier_debt REAL NOT NULL DEFAULT 0,notes TEXT,created_by TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,is_locked INTEGER NOT NULL DEFAULT 1,FOREIGN KEY(building_id) REFERENCES buildings(id));
CREATE TABLE IF NOT EXISTS opening_balance_units(id INTEGER PRIMARY KEY AUTOINCREMENT,opening_balance_id INTEGER NOT NULL,unit_id INTEGER NOT NULL,debit REAL NOT NULL DEFAULT 0,credit REAL NOT NULL DEFAULT 0,FOREIGN KEY(opening_balance_id) REFERENCES opening_balances(id) ON DELETE CASCADE,FOREIGN KEY(unit_id) REFERENCES units(id));
CREATE TABLE IF NOT EXISTS service_requests(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,unit_id INTEGER,reported_at TEXT NOT NULL,category TEXT NOT NULL,priority TEXT NOT NULL,status TEXT NOT NULL,title TEXT NOT NULL,description TEXT,reported_by TEXT,assigned_to TEXT,due_date TEXT,resolution TEXT,cost REAL DEFAULT 0,closed_at TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id),FOREIGN KEY(unit_id) REFERENCES units(id));
CREATE TABLE IF NOT EXISTS meetings(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,meeting_date TEXT NOT NULL,location TEXT,type TEXT NOT NULL,status TEXT NOT NULL,title TEXT NOT NULL,agenda TEXT,minutes TEXT,quorum_required REAL DEFAULT 50,quorum_present REAL DEFAULT 0,FOREIGN KEY(building_id) REFERENCES buildings(id));
CREATE TABLE IF NOT EXISTS decisions(id INTEGER PRIMARY KEY AUTOINCREMENT,meeting_id INTEGER NOT NULL,title TEXT NOT NULL,text TEXT,required_majority REAL DEFAULT 50,votes_for REAL DEFAULT 0,votes_against REAL DEFAULT 0,votes_abstain REAL DEFAULT 0,result TEXT,FOREIGN KEY(meeting_id) REFERENCES meetings(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS suppliers(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL,tax_id TEXT,registration_no TEXT,category TEXT,contact_person TEXT,phone TEXT,email TEXT,address TEXT,notes TEXT,is_active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS contracts(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,supplier_id INTEGER,title TEXT NOT NULL,contract_no TEXT,start_date TEXT,end_date TEXT,amount REAL DEFAULT 0,status TEXT DEFAULT 'Aktivan',notes TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id),FOREIGN KEY(supplier_id) REFERENCES suppliers(id));
CREATE TABLE IF NOT EXISTS documents(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER,title TEXT NOT NULL,category TEXT,file_path TEXT NOT NULL,document_date TEXT,valid_until TEXT,notes TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id));
CREATE TABLE IF NOT EXISTS audit_log(id INTEGER PRIMARY KEY AUTOINCREMENT,user_name TEXT,action TEXT,entity TEXT,entity_id INTEGER,details TEXT,created_at TEXT);
CREATE TABLE IF NOT EXISTS maintenance_plans(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,title TEXT NOT NULL,category TEXT,frequency TEXT,last_done_date TEXT,next_due_date TEXT,contractor TEXT,estimated_cost REAL DEFAULT 0,status TEXT DEFAULT 'Planirano',notes TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id));
CREATE TABLE IF NOT EXISTS invoices(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,supplier_id INTEGER,invoice_no TEXT NOT NULL,invoice_date TEXT NOT NULL,due_date TEXT,description TEXT,amount REAL NOT NULL,reference_no TEXT,status TEXT DEFAULT 'Neplaćen',paid_date TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id),FOREIGN KEY(supplier_id) REFERENCES suppliers(id));
CREATE TABLE IF NOT EXISTS app_settings(id INTEGER PRIMARY KEY,company_name TEXT,tax_id TEXT,registration_no TEXT,address TEXT,phone TEXT,email TEXT,logo_path TEXT);
CREATE TABLE IF NOT EXISTS charge_rules(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,name TEXT NOT NULL,category TEXT NOT NULL,calculation_method TEXT NOT NULL DEFAULT 'Fiksno',amount REAL NOT NULL DEFAULT 0,due_day INTEGER NOT NULL DEFAULT 15,is_active INTEGER NOT NULL DEFAULT 1,notes TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id));
CREATE TABLE IF NOT EXISTS charge_categories(id INTEGER PRIMARY KEY AUTOINCREMENT,code TEXT NOT NULL UNIQUE,name TEXT NOT NULL UNIQUE,description TEXT,calculation_method TEXT NOT NULL DEFAULT 'Fiksno po delu',default_amount REAL NOT NULL DEFAULT 0,due_day INTEGER NOT NULL DEFAULT 15,is_active INTEGER NOT NULL DEFAULT 1,sort_order INTEGER NOT NULL DEFAULT 100,created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS payment_allocations(id INTEGER PRIMARY KEY AUTOINCREMENT,payment_id INTEGER NOT NULL,charge_id INTEGER NOT NULL,amount REAL NOT NULL,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(payment_id) REFERENCES payments(id) ON DELETE CASCADE,FOREIGN KEY(charge_id) REFERENCES charges(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS bank_imports(id INTEGER PRIMARY KEY AUTOINCREMENT,file_name TEXT NOT NULL,imported_at TEXT NOT NULL,user_name TEXT,row_count INTEGER DEFAULT 0,matched_count INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS meeting_attendees(id INTEGER PRIMARY KEY AUTOINCREMENT,meeting_id INTEGER NOT NULL,unit_id INTEGER,person_id INTEGER,attendee_name TEXT NOT NULL,representation TEXT DEFAULT 'Vlasnik',share REAL DEFAULT 0,is_present INTEGER DEFAULT 1,notes TEXT,FOREIGN KEY(meeting_id) REFERENCES meetings(id) ON DELETE CASCADE,FOREIGN KEY(unit_id) REFERENCES units(id),FOREIGN KEY(person_id) REFERENCES persons(id));
CREATE TABLE IF NOT EXISTS meeting_votes(id INTEGER PRIMARY KEY AUTOINCREMENT,decision_id INTEGER NOT NULL,attendee_id INTEGER NOT NULL,vote TEXT NOT NULL,share REAL DEFAULT 0,voted_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(decision_id) REFERENCES decisions(id) ON DELETE CASCADE,FOREIGN KEY(attendee_id) REFERENCES meeting_attendees(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS service_request_history(id INTEGER PRIMARY KEY AUTOINCREMENT,service_request_id INTEGER NOT NULL,status TEXT NOT NULL,comment TEXT,user_name TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(service_request_id) REFERENCES service_requests(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS service_request_attachments(id INTEGER PRIMARY KEY AUTOINCREMENT,service_request_id INTEGER NOT NULL,file_name TEXT NOT NULL,file_path TEXT NOT NULL,category TEXT DEFAULT 'Dokument',created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(service_request_id) REFERENCES service_requests(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS building_timeline(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,event_date TEXT NOT NULL,event_type TEXT NOT NULL,title TEXT NOT NULL,details TEXT,source_entity TEXT,source_id INTEGER,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS document_versions(id INTEGER PRIMARY KEY AUTOINCREMENT,document_id INTEGER NOT NULL,version_no INTEGER NOT NULL,file_name TEXT NOT NULL,file_path TEXT NOT NULL,created_by TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,notes TEXT,FOREIGN KEY(document_id) REFERENCES documents(id) ON DELETE CASCADE,UNIQUE(document_id,version_no));
CREATE TABLE IF NOT EXISTS user_favorites(id INTEGER PRIMARY KEY AUTOINCREMENT,user_name TEXT NOT NULL,entity_type TEXT NOT NULL,entity_id INTEGER NOT NULL,title TEXT NOT NULL,created_at TEXT DEFAULT CURRENT_TIMESTAMP,UNIQUE(user_name,entity_type,entity_id));
CREATE TABLE IF NOT EXISTS recent_items(id INTEGER PRIMARY KEY AUTOINCREMENT,user_name TEXT NOT NULL,entity_type TEXT NOT NULL,entity_id INTEGER NOT NULL,title TEXT NOT NULL,opened_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS accounting_periods(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,period TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'Otvoren',locked_by TEXT,locked_at TEXT,notes TEXT,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE,UNIQUE(building_id,period));
CREATE TABLE IF NOT EXISTS calendar_events(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER,title TEXT NOT NULL,event_date TEXT NOT NULL,event_type TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'Planirano',source_entity TEXT,source_id INTEGER,notes TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS backup_history(id INTEGER PRIMARY KEY AUTOINCREMENT,file_path TEXT NOT NULL,created_at TEXT NOT NULL,user_name TEXT,size_bytes INTEGER DEFAULT 0,status TEXT DEFAULT 'Uspešno');
CREATE TABLE IF NOT EXISTS supplier_buildings(id INTEGER PRIMARY KEY AUTOINCREMENT,supplier_id INTEGER NOT NULL,building_id INTEGER NOT NULL,service_category TEXT,is_primary INTEGER DEFAULT 0,notes TEXT,FOREIGN KEY(supplier_id) REFERENCES suppliers(id) ON DELETE CASCADE,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE,UNIQUE(supplier_id,building_id,service_category));
CREATE TABLE IF NOT EXISTS contract_history(id INTEGER PRIMARY KEY AUTOINCREMENT,contract_id INTEGER NOT NULL,action TEXT NOT NULL,old_values TEXT,new_values TEXT,user_name TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(contract_id) REFERENCES contracts(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS contract_attachments(id INTEGER PRIMARY KEY AUTOINCREMENT,contract_id INTEGER NOT NULL,file_name TEXT NOT NULL,file_path TEXT NOT NULL,attachment_type TEXT DEFAULT 'Ugovor',version_no INTEGER DEFAULT 1,notes TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(contract_id) REFERENCES contracts(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS accounting_period_history(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,period TEXT NOT NULL,old_status TEXT,new_status TEXT NOT NULL,reason TEXT,user_name TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS expense_categories(id INTEGER PRIMARY KEY AUTOINCREMENT,code TEXT NOT NULL UNIQUE,name TEXT NOT NULL UNIQUE,description TEXT,is_active INTEGER DEFAULT 1,sort_order INTEGER DEFAULT 100);
CREATE TABLE IF NOT EXISTS invoice_attachments(id INTEGER PRIMARY KEY AUTOINCREMENT,invoice_id INTEGER NOT NULL,file_name TEXT NOT NULL,file_path TEXT NOT NULL,attachment_type TEXT DEFAULT 'Račun',created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS expenses(id INTEGER PRIMARY KEY AUTOINCREMENT,building_id INTEGER NOT NULL,invoice_id INTEGER,expense_date TEXT NOT NULL,category TEXT,description TEXT,amount REAL NOT NULL,status TEXT DEFAULT 'Knjiženo',created_by TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(building_id) REFERENCES buildings(id) ON DELETE CASCADE,FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE SET NULL);
CREATE TABLE IF NOT EXISTS maintenance_history(id INTEGER PRIMARY KEY AUTOINCREMENT,maintenance_plan_id INTEGER NOT NULL,performed_date TEXT NOT NULL,status TEXT,description TEXT,cost REAL DEFAULT 0,supplier_id INTEGER,work_order_id INTEGER,document_path TEXT,user_name TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP,FOREIGN KEY(maintenance_plan_id) REFERENCES maintenance_plans(id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS financial_audit(id INTEGER PRIMARY KEY AUTOINCREMENT,entity TEXT NOT NULL,entity_id INTEGER,operation TEXT NOT NULL,old_values TEXT,new_values TEXT,user_name TEXT,created_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS system_settings(key TEXT PRIMARY KEY,value TEXT);
CREATE TABLE IF NOT EXISTS email_templates(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL UNIQUE,subject TEXT NOT NULL,body TEXT NOT NULL,template_type TEXT DEFAULT 'Opšte',is_active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS email_history(id INTEGER PRIMARY KEY AUTOINCREMENT,recipient TEXT NOT NULL,subject TEXT NOT NULL,body TEXT,status TEXT NOT NULL,error TEXT,entity_type TEXT,entity_id INTEGER,sent_by TEXT,sent_at TEXT DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS role_permissions(id INTEGER PRIMARY KEY AUTOINCREMENT,role TEXT NOT NULL,module TEXT NOT NULL,action TEXT NOT NULL,is_allowed INTEGER DEFAULT 1,UNIQUE(role,module,action));
INSERT OR IGNORE INTO expense_categories(code,name,description,sort_order) VALUES
('STRUJA','Električna energija','Troškovi električne energije',10),('VODA','Voda i kanalizacija','Troškovi vode i kanalizacije',20),('CISCENJE','Čišćenje','Usluge čišćenja',30),('LIFT','Lift','Servis i održavanje lifta',40),('ODRZAVANJE','Održavanje','Ostali troškovi održavanja',50),('OSIGURANJE','Osiguranje','Premije osiguranja',60),('UPRAVNIK','Naknada upravnika','Naknada profesionalnog upravnika',70),('OSTALO','Ostalo','Ostali rashodi',100);
INSERT OR IGNORE INTO system_settings(key,value) VALUES
('backup_enabled','0'),('backup_frequency','Daily'),('backup_retention','30'),('backup_directory',''),
('smtp_host',''),('smtp_port','587'),('smtp_ssl','1'),('smtp_from',''),('smtp_from_name','eZajednica'),('smtp_user',''),('smtp_reply_to',''),('smtp_bcc',''),('smtp_timeout','30000'),
('currency','RSD'),('payment_model','97'),('payment_code','289'),('payment_recipient',''),('payment_account',''),('payment_purpose','Mesečna obaveza'),
('security_session_minutes','60'),('security_min_password','8'),('security_audit','1'),('update_check','0'),('update_url','');
CREATE TRIGGER IF NOT EXISTS fin_audit_charge_insert AFTER INSERT ON charges BEGIN INSERT INTO financial_audit(entity,entity_id,operation,new_values,user_name) VALUES('Charge',NEW.id,'INSERT',json_object('building_id',NEW.building_id,'unit_id',NEW.unit_id,'date',NEW.charge_date,'category',NEW.category,'description',NEW.description,'amount',NEW.amount,'reference',NEW.reference_no),'system'); END;
CREATE TRIGGER IF NOT EXISTS fin_audit_charge_update AFTER UPDATE ON charges BEGIN INSERT INTO financial_audit(entity,entity_id,operation,old_values,new_values,user_name) VALUES('Charge',NEW.id,'UPDATE',json_object('date',OLD.charge_date,'category',OLD.category,'description',OLD.description,'amount',OLD.amount,'status',OLD.status),json_object('date',NEW.charge_date,'category',NEW.category,'description',NEW.description,'amount',NEW.amount,'status',NEW.status),'system'); END;
CREATE TRIGGER IF NOT EXISTS fin_audit_charge_delete BEFORE DELETE ON charges BEGIN INSERT INTO financial_audit(entity,entity_id,operation,old_values,user_name) VALUES('Charge',OLD.id,'DELETE',json_object('building_id',OLD.building_id,'unit_id',OLD.unit_id,'date',OLD.charge_date,'category',OLD.category,'description',OLD.description,'amount',OLD.amount,'reference',OLD.reference_no),'system'); END;
CREATE TRIGGER IF NOT EXISTS fin_audit_payment_insert AFTER INSERT ON payments BEGIN INSERT INTO financial_audit(entity,entity_id,operation,new_values,user_name) VALUES('Payment',NEW.id,'INSERT',json_object('building_id',NEW.building_id,'unit_id',NEW.unit_id,'date',NEW.payment_date,'payer',NEW.payer,'amount',NEW.amount,'reference',NEW.reference_no),'system'); END;
CREATE TRIGGER IF NOT EXISTS fin_audit_payment_update AFTER UPDATE ON payments BEGIN INSERT INTO financial_audit(entity,entity_id,operation,old_values,new_values,user_name) VALUES('Payment',NEW.id,'UPDATE',json_object('date',OLD.payment_date,'payer',OLD.payer,'amount',OLD.amount,'reversed',OLD.is_reversed),json_object('date',NEW.payment_date,'payer',NEW.payer,'amount',NEW.amount,'reversed',NEW.is_reversed),'system'); END;
CREATE INDEX IF NOT EXISTS idx_recent_user ON recent_items(user_name,opened_at DESC);
CREATE INDEX IF NOT EXISTS idx_documents_title ON documents(title);
CREATE INDEX IF NOT EXISTS idx_persons_name ON persons(full_name);
CREATE INDEX IF NOT EXISTS idx_buildings_name ON buildings(name);
CREATE INDEX IF NOT EXISTS idx_units_building_number ON units(building_id,number);
CREATE INDEX IF NOT EXISTS idx_charges_unit_date ON charges(unit_id,charge_date);
CREATE INDEX IF NOT EXISTS idx_payments_unit_date ON payments(unit_id,payment_date);
CREATE TRIGGER IF NOT EXISTS timeline_service_insert AFTER INSERT ON service_requests BEGIN INSERT INTO building_timeline(building_id,event_date,event_type,title,details,source_entity,source_id) VALUES(NEW.building_id,NEW.reported_at,'Radni nalog',NEW.title,NEW.status,'ServiceRequest',NEW.id); END;
CREATE TRIGGER IF NOT EXISTS timeline_meeting_insert AFTER INSERT ON meetings BEGIN INSERT INTO building_timeline(building_id,event_date,event_type,title,details,source_entity,source_id) VALUES(NEW.building_id,NEW.meeting_date,'Skupština',NEW.title,NEW.status,'Meeting',NEW.id); END;
CREATE TRIGGER IF NOT EXISTS timeline_document_insert AFTER INSERT ON documents WHEN NEW.building_id IS NOT NULL BEGIN INSERT INTO building_timeline(building_id,event_date,event_type,title,details,source_entity,source_id) VALUES(NEW.building_id,COALESCE(NEW.document_date,date('now')),'Dokument',NEW.title,NEW.category,'Document',NEW.id); END;
CREATE TRIGGER IF NOT EXISTS timeline_maintenance_insert AFTER INSERT ON maintenance_plans BEGIN INSERT INTO building_timeline(building_id,event_date,event_type,title,details,source_entity,source_id) VALUES(NEW.building_id,COALESCE(NEW.next_due_date,date('now')),'Održavanje',NEW.title,NEW.status,'Maintenance',NEW.id); END;
""";

    /// <summary>
    /// Recomputed on each access. It resolves to a fixed two-level subfolder under the user's local
    /// application data folder, which Initialize creates.
    /// </summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorraNex", "eZajednica");
    /// <summary>
    /// The database file sits directly in DataDirectory; it is created the first time a connection
    /// opens it.
    /// </summary>
    public static string DbPath => Path.Combine(DataDirectory, "ezajednica.db");
    public static string ConnectionString => $"Data Source={DbPath};Foreign Keys=True";

    /// <summary>
    /// Must run before any other call in this class, because queries against tables or added
    /// columns fail until they exist. The steps are ordered: EnsureColumn needs the tables from
    /// Schema, the payment-code back-fill needs units.payment_reference_code, and Seed writes
    /// columns that only EnsureColumn adds, such as contracts.reminder_days and
    /// invoices.payment_method.
    /// </summary>
    public static void Initialize()
    {
        // CreateDirectory does nothing when the folder already exists, and SQLite cannot create
        // the database file inside a folder that does not exist.
        Directory.CreateDirectory(DataDirectory);
        // One connection serves the whole initialization and is passed to EnsureColumn and Seed.
        using var cn = new SqliteConnection(ConnectionString); cn.Open();
        using var cmd = cn.CreateCommand();
        // Microsoft.Data.Sqlite runs every statement of the multi-statement script, in order,
        // within this single ExecuteNonQuery call.
        cmd.CommandText = Schema; cmd.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves a table that already exists untouched, so columns
        // absent from an existing table are added here. For a freshly created units table this
        // call finds the column and does nothing.
        EnsureColumn(cn, "units", "payment_reference_code", "TEXT");
        EnsureColumn(cn, "invoices", "category", "TEXT");
        EnsureColumn(cn, "invoices", "file_path", "TEXT");
        EnsureColumn(cn, "invoices", "posted_charge_id", "INTEGER");
        EnsureColumn(cn, "contracts", "file_path", "TEXT");
        // A NOT NULL column added to a table that already has rows needs its DEFAULT, so existing
        // contracts get reminder_days 30 here and auto_renew 0 on the next line.
        EnsureColumn(cn, "contracts", "reminder_days", "INTEGER NOT NULL DEFAULT 30");
        EnsureColumn(cn, "contracts", "auto_renew", "INTEGER NOT NULL DEFAULT 0");
        // The maintenance_plans columns must exist before Seed, whose example plans set
        // supplier_id and auto_create_work_order.
        EnsureColumn(cn, "maintenance_plans", "supplier_id", "INTEGER");
        EnsureColumn(cn, "maintenance_plans", "contract_id", "INTEGER");
        EnsureColumn(cn, "maintenance_plans", "auto_create_work_order", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(cn, "invoices", "expense_category_id", "INTEGER");
        EnsureColumn(cn, "invoices", "payment_method", "TEXT");
        EnsureColumn(cn, "invoices", "payment_document_path", "TEXT");
        EnsureColumn(cn, "contracts", "parent_contract_id", "INTEGER");
        // Every contract already present gets version_no 1 from the DEFAULT when this column is
        // added.
        EnsureColumn(cn, "contracts", "version_no", "INTEGER NOT NULL DEFAULT 1");
        using var compat = cn.CreateCommand();
        // Derives a unit's payment code from its number by stripping a leading type word: 'Stan
        // 12' gives '12', 'Lokal 3' gives '3', and 'Garaža 4' or 'Garaza 4' gives '4'. A number
        // with no known prefix, such as '5A', is copied whole after trimming. SUBSTR counts
        // characters from 1, so 6 skips 'STAN ' and 8 skips the seven characters of 'GARAŽA '.
        // SQLite's built-in UPPER changes only ASCII letters, which is why the lowercase ž is
        // replaced by hand first. Only rows whose code is empty, NULL or still equal to the number
        // are rewritten, so codes entered by a user stay.
        compat.CommandText = "UPDATE units SET payment_reference_code=CASE\n"
            + "WHEN UPPER(TRIM(number)) LIKE 'STAN %' THEN TRIM(SUBSTR(TRIM(number),6))"
            + "\nWHEN UPPER(TRIM(number)) LIKE 'LOKAL %' THEN TRIM(SUBSTR(TRIM(number),7))"
            + "\nWHEN UPPER(REPLACE(TRIM(number),'ž','Ž')) LIKE 'GARAŽA %' OR UPPER(TRIM(number)) LIKE 'GARAZA %' THEN TRIM(SUBSTR(TRIM(number),8))"
            + "\nWHEN UPPER(TRIM(number)) LIKE 'OSTAVA %' THEN TRIM(SUBSTR(TRIM(number),8))\n"
            + "ELSE TRIM(number) END\nWHERE COALESCE(TRIM(payment_reference_code),'')='' OR TRIM(payment_reference_code)=TRIM(number)";
        // Runs on every start. A row it has already rewritten matches again only when its code
        // still equals its number, as with '5A', and then gets the same value back.
        compat.ExecuteNonQuery();
        // Seed runs before the rehash loop below, so the plain password it inserts for the first
        // account is hashed during the same start.
        Seed(cn);
        // Lozinke se čuvaju samo kao heš: zatečene otvorene lozinke (i početni admin) se heširaju pri pokretanju.
        var plain = new List<(long Id, string Password)>();
        // Ids and stored values are read into a list first, so the reader is disposed before the
        // UPDATEs run on the same connection. In LIKE, '$' is a plain character and '%' is the
        // wildcard, so every value that does not start with the 'pbkdf2$' prefix written by
        // HashPassword is selected.
        using (var users = cn.CreateCommand()) { users.CommandText = "SELECT id,password_hash FROM users WHERE password_hash NOT LIKE 'pbkdf2$%'"; using var r = users.ExecuteReader(); while (r.Read()) plain.Add((r.GetInt64(0), r.GetString(1))); }
        // Each stored value is taken as the plain password itself and replaced by its hash.
        // Afterwards it starts with 'pbkdf2$', so the next start skips that row. When no row
        // qualifies, the list is empty and nothing runs.
        foreach (var (userId, password) in plain)
        {
            // The $h and $id parameters keep the hash and the id out of the SQL text.
            using var hash = cn.CreateCommand(); hash.CommandText = "UPDATE users SET password_hash=$h WHERE id=$id";
            hash.Parameters.AddWithValue("$h", HashPassword(password)); hash.Parameters.AddWithValue("$id", userId); hash.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Returns 'pbkdf2$&lt;iterations&gt;$&lt;salt&gt;$&lt;hash&gt;' with salt and hash in Base64.
    /// A 16-byte salt encodes to 24 characters and the 32-byte PBKDF2-HMAC-SHA256 result to 44.
    /// Base64 never uses '$', so the string always splits into exactly the four parts
    /// VerifyPassword expects. Each call draws a new salt, so hashing the same password twice gives
    /// different strings, and a password can only be checked through VerifyPassword, never by
    /// comparing two stored strings.
    /// </summary>
    public static string HashPassword(string password)
    {
        // Fills the salt from the platform's cryptographic random number generator.
        var salt = new byte[16]; using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(salt);
        // Uses 100000 iterations of SHA-256. The count is read back from kdf.IterationCount and
        // written into the string, so a stored hash records the count it was made with.
        using var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return $"pbkdf2${kdf.IterationCount}${Convert.ToBase64String(salt)}${Convert.ToBase64String(kdf.GetBytes(32))}";
    }
    /// <summary>
    /// Recomputes PBKDF2 with the salt and iteration count read from the stored string and compares
    /// the result with the stored hash, so a hash made with a different iteration count still
    /// verifies. A wrong shape returns false. A string with the right shape whose salt or hash part
    /// is not valid Base64 makes Convert.FromBase64String throw FormatException.
    /// </summary>
    public static bool VerifyPassword(string password, string? stored)
    {
        // A null stored value becomes the empty string, which splits into one part and fails the
        // length check below.
        var parts = (stored ?? "").Split('$');
        // A plain-text value without three '$' separators, such as one Initialize has not yet
        // rehashed, fails here and never verifies.
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations)) return false;
        // Reproducing the stored bytes needs the same salt, iteration count and SHA-256 that
        // HashPassword used.
        using var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(password, Convert.FromBase64String(parts[2]), iterations, System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Deriving exactly as many bytes as the stored hash holds keeps both arrays the same
        // length, so Zip pairs every byte; hashes from HashPassword hold 32.
        var expected = Convert.FromBase64String(parts[3]); var actual = kdf.GetBytes(expected.Length);
        // XOR of two bytes is zero only when they are equal, and OR-ing every XOR result is zero
        // only when all pairs match. The comparison visits every pair instead of stopping at the
        // first difference.
        return expected.Zip(actual, (x, y) => x ^ y).Aggregate(0, (acc, v) => acc | v) == 0;
    }
    private static void EnsureColumn(SqliteConnection cn, string table, string column, string definition)
    {
        using var check = cn.CreateCommand();
        // Returns one row per column, with the column name in the 'name' field. A table that does
        // not exist returns no rows, and the ALTER below then throws.
        check.CommandText = $"PRAGMA table_info({table});";
        using var reader = check.ExecuteReader();
        while(reader.Read()) if(string.Equals(Convert.ToString(reader["name"]), column, StringComparison.OrdinalIgnoreCase)) return;
        reader.Close();
        using var alter = cn.CreateCommand();
        // SQLite appends the column at the end. Existing rows receive the DEFAULT, or NULL when
        // there is none: a bare 'INTEGER' such as invoices.posted_charge_id leaves every existing
        // row NULL.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs a read on its own connection and copies the whole result into a DataTable, so the table
    /// stays usable after the connection is disposed. Columns are built from the reader's metadata
    /// before the first row is read, then each row is copied as an object array.
    /// </summary>
    public static DataTable Query(string sql, params SqliteParameter[] p)
    {
        using var cn = new SqliteConnection(ConnectionString); cn.Open();
        // Parameters are added as given; their names must match the $-placeholders in sql.
        using var cmd = new SqliteCommand(sql, cn); cmd.Parameters.AddRange(p);
        using var r = cmd.ExecuteReader();
        var t = new DataTable();
        // Names are compared case-insensitively, so 'Id' and 'id' count as duplicates.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < r.FieldCount; i++)
        {
            // An unnamed or blank-named column gets a 1-based placeholder, so the third column
            // becomes 'Kolona3'.
            string baseName = string.IsNullOrWhiteSpace(r.GetName(i)) ? $"Kolona{i + 1}" : r.GetName(i);
            string name = baseName;
            // Duplicates are numbered from 2: a query returning id, name, id gives the columns
            // 'id', 'name', 'id_2', and a third 'id' gives 'id_3'. If a generated name is already
            // taken, the counter keeps rising until Add succeeds.
            int suffix = 2;
            while (!used.Add(name)) name = $"{baseName}_{suffix++}";
            Type type;
            // When the reader cannot report a type for a column, or reports DBNull, the column is
            // typed object so it can hold any value.
            try { type = r.GetFieldType(i); } catch { type = typeof(object); }
            if (type == typeof(DBNull)) type = typeof(object);
            // AllowDBNull lets any column carry SQL NULL.
            t.Columns.Add(new DataColumn(name, type) { AllowDBNull = true });
        }

        while (r.Read())
        {
            // GetValues fills the array in column order, which matches the order the columns were
            // created above.
            var values = new object[r.FieldCount];
            r.GetValues(values);
            // Any null entry becomes DBNull.Value, the marker DataTable uses for an absent value.
            for (int i = 0; i < values.Length; i++) if (values[i] == null) values[i] = DBNull.Value;
            t.Rows.Add(values);
        }
        // An empty result still yields a table with all its columns and zero rows.
        return t;
    }
    /// <summary>
    /// Returns the first column of the first row. It returns null when the query yields no rows and
    /// DBNull.Value when that value is SQL NULL, so a caller can get back either one.
    /// </summary>
    public static object? Scalar(string sql, params SqliteParameter[] p) { using var cn = new SqliteConnection(ConnectionString); cn.Open(); using var cmd = new SqliteCommand(sql, cn); cmd.Parameters.AddRange(p); return cmd.ExecuteScalar(); }
    /// <summary>
    /// Runs a write in its own transaction and returns last_insert_rowid() read on the same
    /// connection before commit, which after an INSERT is the new row's id. Each call uses a fresh
    /// connection, so a statement that inserts nothing returns 0 rather than an id left over from
    /// another call. Rows written by the audit and timeline triggers do not change the returned id,
    /// because SQLite restores that value when a trigger finishes.
    /// </summary>
    public static long Execute(string sql, params SqliteParameter[] p)
    {
        using var cn = new SqliteConnection(ConnectionString); cn.Open();
        // If a statement throws, the transaction is disposed without a commit and SQLite rolls it
        // back, so no part of a multi-statement text or its trigger rows is kept.
        using var tx = cn.BeginTransaction();
        // The command is bound to tx because Microsoft.Data.Sqlite requires a command on a
        // connection with a pending transaction to name that transaction; the id query below is
        // bound the same way.
        using var cmd = new SqliteCommand(sql, cn, tx);
        cmd.Parameters.AddRange(p);
        cmd.ExecuteNonQuery();
        using var idCmd = new SqliteCommand("SELECT last_insert_rowid();", cn, tx);
        long lastId = Convert.ToInt64(idCmd.ExecuteScalar() ?? 0L);
        // The commit comes after the id is read, so the returned id and the write belong to one
        // transaction.
        tx.Commit();
        return lastId;
    }
    /// <summary>
    /// Takes the user from Session.UserName, and a null entityId is stored as SQL NULL through
    /// DBNull.Value. created_at is written in local time by datetime('now','localtime'), while the
    /// CURRENT_TIMESTAMP defaults elsewhere in the schema store UTC. The row is committed by its
    /// own Execute call, apart from the change it describes.
    /// </summary>
    public static void Audit(string action, string entity, long? entityId, string details)
        => Execute("INSERT INTO audit_log(user_name,action,entity,entity_id,details,created_at) VALUES($u,$a,$e,$i,$d,datetime('now','localtime'))",
            new SqliteParameter("$u", Session.UserName), new SqliteParameter("$a", action), new SqliteParameter("$e", entity), new SqliteParameter("$i", (object?)entityId ?? DBNull.Value), new SqliteParameter("$d", details));

    /// <summary>
    /// Works in two stages. Charge categories and the first account are inserted on every start
    /// with INSERT OR IGNORE, which does nothing once a row with the same unique username, code or
    /// name exists. The example data set is written at most once, and only into an empty database.
    /// </summary>
    private static void Seed(SqliteConnection cn)
    {
        using var seed = cn.CreateCommand();
        // The first account's password is plain text here and is hashed by Initialize right after
        // Seed returns. If a user with that username already exists, nothing is inserted and the
        // existing password stays.
        seed.CommandText = """
INSERT OR IGNORE INTO users(username,password_hash,full_name,role,is_active) VALUES('admin','admin123','Administrator','Administrator',1);
INSERT OR IGNORE INTO charge_categories(code,name,description,calculation_method,default_amount,due_day,is_active,sort_order) VALUES
('REDOVNO','Redovno održavanje','Redovni mesečni troškovi održavanja zgrade','Fiksno po delu',0,15,1,10),
('INVEST','Investiciono održavanje','Izdvajanje u fond za investiciono održavanje','Po površini',0,15,1,20),
('UPRAVNIK','Naknada profesionalnog upravnika','Mesečna naknada profesionalnog upravnika','Fiksno po delu',0,15,1,30),
('LIFT','Održavanje lifta','Redovni servis i održavanje lifta','Fiksno po delu',0,15,1,40),
('STRUJA','Zajednička električna energija','Troškovi zajedničke električne energije','Fiksno po delu',0,15,1,50),
('VODA','Zajednička voda','Troškovi zajedničke potrošnje vode','Fiksno po delu',0,15,1,60),
('GARAZA','Garaža i parking','Održavanje garaže, rampe i parking prostora','Fiksno po delu',0,15,1,70),
('VANREDNO','Vanredno zaduženje','Jednokratni ili vanredni trošak po odluci stambene zajednice','Fiksno po delu',0,15,1,80);
""";
        seed.ExecuteNonQuery();

        using var existing = cn.CreateCommand();
        // Yields 1 only when the demo marker setting is not '1' and the buildings, persons and
        // suppliers tables are all empty. Every other case yields 0, including a database the user
        // emptied after the example set was written, because the marker is still set.
        existing.CommandText = """
            SELECT CASE
            WHEN EXISTS(SELECT 1 FROM system_settings WHERE key='demo_pack_v629' AND value='1') THEN 0
            WHEN NOT EXISTS(SELECT 1 FROM buildings) AND NOT EXISTS(SELECT 1 FROM persons) AND NOT EXISTS(SELECT 1 FROM suppliers) THEN 1
            ELSE 0 END
            """;
        // Any value other than 1, including a NULL read as 0, skips the example data.
        if (Convert.ToInt64(existing.ExecuteScalar() ?? 0L) != 1L) return;

        using var demo = cn.CreateCommand();
        // Foreign keys are switched off while every dependent table is emptied, so RESTRICT cannot
        // block the deletes whatever their order. They are switched back on before the inserts, so
        // the new rows are checked. Rows are linked by looking up names and labels rather than
        // fixed ids: each of the three buildings gets four units on its 'Ulaz A' entrance, twelve
        // in all, and each unit gets one owner chosen by a CASE on unit number and building name.
        demo.CommandText = """
PRAGMA foreign_keys=OFF;
DELETE FROM payment_allocations; DELETE FROM meeting_votes; DELETE FROM meeting_attendees;
DELETE FROM decisions; DELETE FROM meetings; DELETE FROM service_request_history; DELETE FROM service_request_attachments;
DELETE FROM service_requests; DELETE FROM maintenance_history; DELETE FROM maintenance_plans;
DELETE FROM invoice_attachments; DELETE FROM expenses; DELETE FROM invoices;
DELETE FROM contract_attachments; DELETE FROM contract_history; DELETE FROM contracts; DELETE FROM supplier_buildings;
DELETE FROM documents; DELETE FROM building_timeline; DELETE FROM calendar_events;
DELETE FROM charges; DELETE FROM payments; DELETE FROM charge_rules; DELETE FROM ownerships;
DELETE FROM units; DELETE FROM entrances; DELETE FROM persons; DELETE FROM suppliers; DELETE FROM buildings;
DELETE FROM audit_log; DELETE FROM financial_audit; DELETE FROM email_history;
PRAGMA foreign_keys=ON;

INSERT INTO buildings(name,address,city,municipality,tax_id,registration_no,bank_account,bank_name,manager_name,manager_phone,manager_email,contract_from,contract_to,notes) VALUES
('Braće Ribnikar 8','Braće Ribnikar 8','Novi Sad','Novi Sad','109900101','SZ-001','160-1234567890123-45','Banca Intesa','Milan Petrović','064/111-2233','upravnik@example.rs',date('now','-2 years'),date('now','+10 months'),'Demo zgrada sa aktivnim ugovorom.'),
('Milana Tepića 20','Milana Tepića 20','Novi Sad','Novi Sad','109900102','SZ-002','205-9876543210123-11','NLB Komercijalna banka','Milan Petrović','064/111-2233','upravnik@example.rs',date('now','-1 year'),date('now','+16 days'),'Ugovor uskoro ističe.'),
('Bulevar oslobođenja 55','Bulevar oslobođenja 55','Novi Sad','Novi Sad','109900103','SZ-003','340-4567890123456-22','Erste Bank','Jelena Jovanović','063/555-1212','jelena@example.rs',date('now','-3 years'),date('now','-20 days'),'Primer zgrade sa isteklim ugovorom.');

INSERT INTO entrances(building_id,label,address_note) SELECT id,'Ulaz A',address FROM buildings;
INSERT INTO entrances(building_id,label,address_note) SELECT id,'Ulaz B',address||' - dvorište' FROM buildings WHERE name='Braće Ribnikar 8';

INSERT INTO units(building_id,entrance_id,number,payment_reference_code,floor,type,area,ownership_share,occupants,status,notes)
SELECT b.id,e.id,'Stan 1','1','Prizemlje','Stan',54.5,25,3,'Aktivan','Porodica sa troje članova' FROM buildings b JOIN entrances e ON e.building_id=b.id AND e.label='Ulaz A'
UNION ALL SELECT b.id,e.id,'Stan 2','2','1','Stan',62.0,25,2,'Aktivan','' FROM buildings b JOIN entrances e ON e.building_id=b.id AND e.label='Ulaz A'
UNION ALL SELECT b.id,e.id,'Lokal 1','L1','Prizemlje','Lokal',38.0,15,0,'Aktivan','Poslovni prostor' FROM buildings b JOIN entrances e ON e.building_id=b.id AND e.label='Ulaz A'
UNION ALL SELECT b.id,e.id,'Garaža 1','G1','-1','Garaža',14.0,5,0,'Aktivan','Garažno mesto' FROM buildings b JOIN entrances e ON e.building_id=b.id AND e.label='Ulaz A';

INSERT INTO persons(full_name,personal_id,address,city,phone,email,delivery_method,notes) VALUES
('Marko Marković','0101990710011','Braće Ribnikar 8','Novi Sad','064/100-1001','marko@example.rs','Email','Predstavnik stanara'),
('Ana Jovanović','0202990710022','Braće Ribnikar 8','Novi Sad','064/100-1002','ana@example.rs','Email',''),
('Petar Petrović','0303990710033','Milana Tepića 20','Novi Sad','064/100-1003','petar@example.rs','Štampa','Dostava na adresu'),
('Ivana Ilić','0404990710044','Bulevar oslobođenja 55','Novi Sad','064/100-1004','ivana@example.rs','Email','Zakupac lokala');

INSERT INTO ownerships(unit_id,person_id,share,valid_from,is_primary)
SELECT u.id,p.id,100,date('now','-5 years'),1 FROM units u JOIN buildings b ON b.id=u.building_id JOIN persons p ON p.full_name=CASE WHEN u.number='Stan 1' THEN 'Marko Marković' WHEN u.number='Stan 2' THEN 'Ana Jovanović' WHEN b.name='Milana Tepića 20' THEN 'Petar Petrović' ELSE 'Ivana Ilić' END;

INSERT INTO suppliers(name,tax_id,registration_no,category,contact_person,phone,email,address,notes) VALUES
('Lift Servis NS DOO','101010101','20001001','Lift','Nenad Nikolić','021/555-101','servis@lift-demo.example','Novi Sad','Dežurstvo 24/7'),
('Čistoća Plus DOO','102020202','20002002','Čišćenje','Maja Marić','021/555-202','office@cistoca-demo.example','Novi Sad','Redovno čišćenje'),
('Elektro Sistem PR','103030303','60003003','Elektro radovi','Vladimir Vasić','063/333-303','elektro@example.rs','Novi Sad','Hitne intervencije');

INSERT INTO supplier_buildings(supplier_id,building_id,service_category,is_primary,notes)
SELECT s.id,b.id,s.category,1,'Demo povezivanje' FROM suppliers s CROSS JOIN buildings b WHERE (s.name='Lift Servis NS DOO' AND b.name='Braće Ribnikar 8') OR s.name='Čistoća Plus DOO';

INSERT INTO contracts(building_id,supplier_id,title,contract_no,start_date,end_date,amount,status,notes,reminder_days,auto_renew)
SELECT b.id,s.id,'Održavanje lifta','UG-LIFT-2026-01',date('now','-6 months'),date('now','+6 months'),18000,'Aktivan','Mesečni servis lifta',30,1 FROM buildings b,suppliers s WHERE b.name='Braće Ribnikar 8' AND s.name='Lift Servis NS DOO'
UNION ALL SELECT b.id,s.id,'Čišćenje zajedničkih prostorija','UG-CIS-2026-02',date('now','-3 months'),date('now','+9 months'),24000,'Aktivan','Dva puta nedeljno',30,0 FROM buildings b,suppliers s WHERE b.name='Milana Tepića 20' AND s.name='Čistoća Plus DOO';

INSERT INTO charge_rules(building_id,name,category,calculation_method,amount,due_day,is_active,notes)
SELECT id,'Redovno mesečno održavanje','REDOVNO','Fiksno',1500,15,1,'Demo pravilo' FROM buildings
UNION ALL SELECT id,'Investicioni fond','INVEST','Po površini',22,15,1,'Iznos po m²' FROM buildings;

INSERT INTO charges(building_id,unit_id,charge_date,due_date,category,description,amount,status,reference_no)
SELECT u.building_id,u.id,date('now','start of month'),date('now','start of month','+14 days'),'REDOVNO','Redovno održavanje',1500,CASE WHEN u.id%2=0 THEN 'Plaćeno' ELSE 'Otvoreno' END,'97-'||u.payment_reference_code FROM units u;
INSERT INTO charges(building_id,unit_id,charge_date,due_date,category,description,amount,status,reference_no)
SELECT u.building_id,u.id,date('now','start of month'),date('now','start of month','+14 days'),'INVEST','Investicioni fond',round(u.area*22,2),'Otvoreno','97-'||u.payment_reference_code FROM units u WHERE u.type='Stan';

INSERT INTO payments(building_id,unit_id,payment_date,payer,description,amount,reference_no,bank_statement_no)
SELECT u.building_id,u.id,date('now','-4 days'),p.full_name,'Uplata mesečnih obaveza',1500,'97-'||u.payment_reference_code,'IZV-2026-071' FROM units u JOIN ownerships o ON o.unit_id=u.id JOIN persons p ON p.id=o.person_id WHERE u.id%2=0;

INSERT INTO service_requests(building_id,unit_id,reported_at,category,priority,status,title,description,reported_by,assigned_to,due_date,cost)
SELECT b.id,NULL,date('now','-3 days'),'Lift','Visok','U radu','Lift zastaje na drugom spratu','Potrebna kontrola senzora vrata','Marko Marković','Lift Servis NS DOO',date('now','+2 days'),8500 FROM buildings b WHERE b.name='Braće Ribnikar 8'
UNION ALL SELECT b.id,NULL,date('now','-10 days'),'Rasveta','Srednji','Završeno','Ne radi svetlo u hodniku','Zamenjena LED sijalica','Ana Jovanović','Elektro Sistem PR',date('now','-7 days'),2200 FROM buildings b WHERE b.name='Milana Tepića 20';

INSERT INTO meetings(building_id,meeting_date,location,type,status,title,agenda,minutes,quorum_required,quorum_present)
SELECT id,date('now','+12 days')||' 18:00','Hol zgrade','Redovna','Zakazana','Redovna sednica skupštine','Usvajanje izveštaja; plan radova; razno','',50,0 FROM buildings WHERE name='Braće Ribnikar 8'
UNION ALL SELECT id,date('now','-30 days')||' 19:00','Dvorište','Vanredna','Održana','Odluka o sanaciji krova','Ponude i izbor izvođača','Usvojena ponuda većinom glasova.',50,68 FROM buildings WHERE name='Milana Tepića 20';
INSERT INTO decisions(meeting_id,title,text,required_majority,votes_for,votes_against,votes_abstain,result)
SELECT id,'Usvajanje godišnjeg izveštaja','Usvaja se izveštaj profesionalnog upravnika.',50,62,8,5,'Usvojeno' FROM meetings WHERE status='Održana';

INSERT INTO documents(building_id,title,category,file_path,document_date,valid_until,notes)
SELECT id,'Kućni red','Odluke','demo/kucni-red.pdf',date('now','-1 year'),NULL,'Demo dokument' FROM buildings
UNION ALL SELECT id,'Polisa osiguranja','Osiguranje','demo/polisa.pdf',date('now','-2 months'),date('now','+10 months'),'Godišnja polisa' FROM buildings WHERE name='Braće Ribnikar 8';

INSERT INTO maintenance_plans(building_id,title,category,frequency,last_done_date,next_due_date,contractor,estimated_cost,status,notes,supplier_id,auto_create_work_order)
SELECT b.id,'Redovni servis lifta','Lift','Mesečno',date('now','-25 days'),date('now','+5 days'),s.name,18000,'Planirano','Kontrola pogona i vrata',s.id,1 FROM buildings b,suppliers s WHERE b.name='Braće Ribnikar 8' AND s.name='Lift Servis NS DOO'
UNION ALL SELECT b.id,'Pregled protivpožarnih aparata','Bezbednost','Godišnje',date('now','-11 months'),date('now','+20 days'),'PP Zaštita DOO',12000,'Planirano','Godišnji pregled',NULL,0 FROM buildings b WHERE b.name='Milana Tepića 20';

INSERT INTO invoices(building_id,supplier_id,invoice_no,invoice_date,due_date,description,amount,reference_no,status,category,payment_method)
SELECT b.id,s.id,'RN-2026-071',date('now','-8 days'),date('now','+7 days'),'Mesečni servis lifta',18000,'97-2026071','Neplaćen','LIFT','Prenos' FROM buildings b,suppliers s WHERE b.name='Braće Ribnikar 8' AND s.name='Lift Servis NS DOO'
UNION ALL SELECT b.id,s.id,'RN-2026-065',date('now','-20 days'),date('now','-5 days'),'Čišćenje ulaza',24000,'97-2026065','Plaćen','CISCENJE','Prenos' FROM buildings b,suppliers s WHERE b.name='Milana Tepića 20' AND s.name='Čistoća Plus DOO';

INSERT INTO accounting_periods(building_id,period,status,notes) SELECT id,strftime('%Y-%m','now'),'Otvoren','Tekući demo period' FROM buildings;
INSERT INTO calendar_events(building_id,title,event_date,event_type,status,notes)
SELECT id,'Rok za uplatu mesečnih obaveza',date('now','start of month','+14 days'),'Finansije','Planirano','Automatski demo događaj' FROM buildings
UNION ALL SELECT id,'Sednica skupštine',date('now','+12 days'),'Skupština','Planirano','Demo termin' FROM buildings WHERE name='Braće Ribnikar 8';

INSERT OR IGNORE INTO email_templates(name,subject,body,template_type,is_active) VALUES
('Opomena za dugovanje','Opomena za neizmirene obaveze','Poštovani, evidentirano je neizmireno dugovanje. Molimo da obavezu izmirite u najkraćem roku.','Finansije',1),
('Poziv na skupštinu','Poziv na sednicu skupštine','Poštovani, pozivamo Vas na sednicu skupštine stambene zajednice.','Skupština',1),
('Obaveštenje o radovima','Obaveštenje o planiranim radovima','Obaveštavamo vas o planiranim radovima u zajedničkim prostorijama.','Održavanje',1);
INSERT INTO email_history(recipient,subject,body,status,entity_type,sent_by,sent_at) VALUES('marko@example.rs','Poziv na sednicu skupštine','Demo poslata poruka','Poslato','Meeting','admin',datetime('now','-2 days'));
INSERT OR REPLACE INTO system_settings(key,value) VALUES('demo_pack_v629','1');
INSERT INTO audit_log(user_name,action,entity,entity_id,details,created_at) VALUES('admin','DEMO_DATA','System',NULL,'Kreiran kompletan skup demo podataka',datetime('now'));
""";
        // The REDOVNO charge of 1500 is marked 'Plaćeno' for units with even ids, and exactly
        // those units get one payment of 1500, since each unit has one ownership row. INVEST
        // charges apply only to units of type 'Stan', at 22 per m², so 54.5 m² gives 1199.0 and
        // 62.0 m² gives 1364.0. References are '97-' followed by the unit's code, such as '97-L1'.
        // Dates are relative to date('now'), so contract expiry and due states hold as of the day
        // the data is seeded.
        demo.ExecuteNonQuery();
    }
}
