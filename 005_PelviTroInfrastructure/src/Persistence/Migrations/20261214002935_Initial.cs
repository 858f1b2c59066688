using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelviTro.Infrastructure.src.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guid, DateTimeOffset, DateOnly and decimal columns are all stored as TEXT. Booleans
            // and integer codes are stored as INTEGER. The appointment end is not stored. It is
            // Start plus DurationMinutes, so a start of 09:30 with 45 minutes ends at 10:15.
            // PatientId, ProviderId and LocationId have no foreign keys, so the database does not
            // check that those rows exist. Reason here is free text.
            migrationBuilder.CreateTable(
                name: "Appointments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Start = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Every table keys on a Guid kept as text. No default value or generation is
                    // declared here, so every insert must supply Id, Version and IsDeleted, and
                    // raw SQL that leaves them out fails the NOT NULL checks. SQLite does not
                    // enforce the maxLength values on TEXT columns. Longer strings are stored
                    // without error, and the limits exist only in the model.
                    table.PrimaryKey("PK_Appointments", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AuditLog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Actor = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Action = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    EntityId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLog", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "BillToCompanies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    FiscalNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    VatNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Nui = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BillToCompanies", x => x.Id);
                });

            // Reason is an integer code here, while Appointments.Reason is nullable text. The two
            // columns share a name but not a type.
            migrationBuilder.CreateTable(
                name: "BlockedTimes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Start = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Reason = table.Column<int>(type: "INTEGER", nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlockedTimes", x => x.Id);
                });

            // Qty is a text-stored decimal. ServiceCatalogItemId and MaterialId are not foreign
            // keys.
            migrationBuilder.CreateTable(
                name: "BomLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServiceCatalogItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Qty = table.Column<decimal>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BomLines", x => x.Id);
                });

            // ClosedAt, ExpectedTotal, CountedTotal, Variance and ZNumber are nullable, so a
            // session row can exist with only its opening fields filled. Variance is stored as its
            // own column, and the database does not derive it from the other totals.
            migrationBuilder.CreateTable(
                name: "CashboxSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OpenedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    OpeningFloat = table.Column<decimal>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ClosedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExpectedTotal = table.Column<decimal>(type: "TEXT", nullable: true),
                    CountedTotal = table.Column<decimal>(type: "TEXT", nullable: true),
                    Variance = table.Column<decimal>(type: "TEXT", nullable: true),
                    ZNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashboxSessions", x => x.Id);
                });

            // LastNumber is a plain integer per clinic and year. Nothing in the schema stops it
            // from going backwards.
            migrationBuilder.CreateTable(
                name: "CashboxZCounters",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    LastNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashboxZCounters", x => x.Id);
                });

            // EntityId is text capped at 64 rather than a Guid, so ids of any key type fit.
            // Payload may be null.
            migrationBuilder.CreateTable(
                name: "ChangeLog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Op = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EntityId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChangeLog", x => x.Id);
                });

            // The Fdi limit of 2 is model metadata only. SQLite stores longer values. Surfaces,
            // Layer and Condition are integer codes, and SpanGroup is optional.
            migrationBuilder.CreateTable(
                name: "ChartEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Fdi = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VisitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Condition = table.Column<int>(type: "INTEGER", nullable: false),
                    Layer = table.Column<int>(type: "INTEGER", nullable: false),
                    Surfaces = table.Column<int>(type: "INTEGER", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    SpanGroup = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChartEntries", x => x.Id);
                });

            // IsPrimary is a plain flag with no unique index. The database allows several rows in
            // one clinic to have it set, or none.
            migrationBuilder.CreateTable(
                name: "ClinicBankAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    BankName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Iban = table.Column<string>(type: "TEXT", maxLength: 48, nullable: false),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClinicBankAccounts", x => x.Id);
                });

            // Clinics has no ClinicId column. TenantId and OwnerId are not foreign keys to Tenants
            // or Owners. TenantId is indexed separately.
            migrationBuilder.CreateTable(
                name: "Clinics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    LegalName = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clinics", x => x.Id);
                });

            // ClinicSettings is a wide row with many NOT NULL columns and no defaults, among them
            // the currency, the schedule fields and the two sequence counters. An insert must set
            // each of them. DayStart and DayEnd are plain strings, not time columns, so comparing
            // them in SQL is a string comparison.
            migrationBuilder.CreateTable(
                name: "ClinicSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    LegalName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    FiscalNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    VatNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Nui = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 48, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Iban = table.Column<string>(type: "TEXT", maxLength: 48, nullable: true),
                    Bank = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    InvoiceFooter = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    VatRegime = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultVatRate = table.Column<int>(type: "INTEGER", nullable: false),
                    PricesIncludeVat = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultTaxTreatment = table.Column<int>(type: "INTEGER", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    DefaultAppointmentMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    SlotMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    DayStart = table.Column<string>(type: "TEXT", nullable: false),
                    DayEnd = table.Column<string>(type: "TEXT", nullable: false),
                    DisabledModules = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    BackupFrequency = table.Column<string>(type: "TEXT", nullable: false),
                    LicenseBlob = table.Column<string>(type: "TEXT", nullable: true),
                    LicenseMode = table.Column<string>(type: "TEXT", nullable: false),
                    AutoSyncEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    LastPulledSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    LastSyncAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    OnboardingComplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    SyncServerUrl = table.Column<string>(type: "TEXT", nullable: true),
                    SyncRefreshToken = table.Column<string>(type: "TEXT", nullable: true),
                    AutoBillChartedTreatments = table.Column<bool>(type: "INTEGER", nullable: false),
                    SmtpEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SmtpHost = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SmtpPort = table.Column<int>(type: "INTEGER", nullable: false),
                    SmtpUseTls = table.Column<bool>(type: "INTEGER", nullable: false),
                    SmtpFrom = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SmtpUsername = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SmtpPassword = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    SmsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwilioAccountSid = table.Column<string>(type: "TEXT", nullable: true),
                    TwilioAuthToken = table.Column<string>(type: "TEXT", nullable: true),
                    TwilioFromNumber = table.Column<string>(type: "TEXT", nullable: true),
                    WhatsAppEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    WhatsAppPhoneNumberId = table.Column<string>(type: "TEXT", nullable: true),
                    WhatsAppAccessToken = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClinicSettings", x => x.Id);
                });

            // InvoiceId is not a foreign key, so a physical delete of an invoice leaves its credit
            // notes. Amount is text-stored.
            migrationBuilder.CreateTable(
                name: "CreditNotes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IssuedYmd = table.Column<int>(type: "INTEGER", nullable: false),
                    IssuedBy = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreditNotes", x => x.Id);
                });

            // RoleKey has no unique index, so a clinic may hold two custom roles with the same
            // key. PermissionsCsv is required.
            migrationBuilder.CreateTable(
                name: "CustomRoles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RoleKey = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PermissionsCsv = table.Column<string>(type: "TEXT", nullable: false),
                    ClonedFrom = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomRoles", x => x.Id);
                });

            // Date is a DateOnly held as text. Category and PaymentMethod are integer codes.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    VendorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Households",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Households", x => x.Id);
                });

            // ResponseBody is required, so a stored response needs some body text. ResponseStatus
            // is a plain integer.
            migrationBuilder.CreateTable(
                name: "IdempotencyRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Method = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Path = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ResponseStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    ResponseBody = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IdempotencyRecords", x => x.Id);
                });

            // LocationId is nullable and outside the unique key defined further down. Series and
            // Prefix are required strings with no length limit.
            migrationBuilder.CreateTable(
                name: "InvoiceNumberCounters",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Series = table.Column<string>(type: "TEXT", nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    LastNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceNumberCounters", x => x.Id);
                });

            // Net, Discount, Vat8, Vat18 and Grand are decimals held as text. A comparison or
            // ORDER BY written in raw SQL compares characters, so "9.5" sorts after "10.0" because
            // '9' follows '1'. IssuedYmd is an integer and compares numerically. PatientId and
            // ProviderId are not foreign keys.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Number = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IssuedYmd = table.Column<int>(type: "INTEGER", nullable: false),
                    Net = table.Column<decimal>(type: "TEXT", nullable: false),
                    Discount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Vat8 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Vat18 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Grand = table.Column<decimal>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                });

            // LogoPng is the only BLOB column in the schema and may be null. PaperSize and
            // HeaderStyle are required short strings.
            migrationBuilder.CreateTable(
                name: "InvoiceTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccentColorHex = table.Column<string>(type: "TEXT", maxLength: 9, nullable: false),
                    HeaderStyle = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    ShowLogo = table.Column<bool>(type: "INTEGER", nullable: false),
                    LogoPng = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ShowQty = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowUnitPrice = table.Column<bool>(type: "INTEGER", nullable: false),
                    FooterText = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ThankYouText = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ShowVatColumn = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowVatBreakdown = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowBankAccounts = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowPaidStamp = table.Column<bool>(type: "INTEGER", nullable: false),
                    PaperSize = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    AccentFontBold = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "LabCases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Vendor = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Cost = table.Column<decimal>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LabCases", x => x.Id);
                });

            // ClinicId and TenantId are both indexed, but neither is a foreign key. MaxSeats may
            // be null, and GraceDays is a required integer with no range check in the database.
            migrationBuilder.CreateTable(
                name: "LicenseGrants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    GraceDays = table.Column<int>(type: "INTEGER", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ValidUntil = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastRenewedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Revoked = table.Column<bool>(type: "INTEGER", nullable: false),
                    KeyHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    MaxSeats = table.Column<int>(type: "INTEGER", nullable: true),
                    IssuedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseGrants", x => x.Id);
                });

            // Chairs is a required integer with no range check. OpeningHours is free text.
            migrationBuilder.CreateTable(
                name: "Locations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Chairs = table.Column<int>(type: "INTEGER", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    OpeningHours = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Locations", x => x.Id);
                });

            // QtyOnHand, AvgCost and ReorderLevel are text-stored decimals, so raw SQL comparisons
            // between them compare strings.
            migrationBuilder.CreateTable(
                name: "Materials",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    QtyOnHand = table.Column<decimal>(type: "TEXT", nullable: false),
                    AvgCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReorderLevel = table.Column<decimal>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Materials", x => x.Id);
                });

            // Conditions, Smoking and Asa are integer codes. Notes allows 2048 characters in the
            // model, but the database does not enforce that.
            migrationBuilder.CreateTable(
                name: "MedicalHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Conditions = table.Column<int>(type: "INTEGER", nullable: false),
                    Smoking = table.Column<int>(type: "INTEGER", nullable: false),
                    Asa = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MedicalHistories", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MessageTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Channel = table.Column<int>(type: "INTEGER", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "NoteTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    BodySq = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    BodyEn = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NoteTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "OptInStates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Channel = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OptInStates", x => x.Id);
                });

            // Owners holds only a name besides the common columns. Nothing here references it
            // through a foreign key.
            migrationBuilder.CreateTable(
                name: "Owners",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Owners", x => x.Id);
                });

            // StoredName and FileName are separate required strings. SizeBytes is a 64-bit
            // integer. VisitId and Fdi are optional.
            migrationBuilder.CreateTable(
                name: "PatientFiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VisitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    StoredName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    AddedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Fdi = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    Annotations = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatientFiles", x => x.Id);
                });

            // RuleId, SentMessageId and AppointmentId are not foreign keys, so removing a rule,
            // message or appointment leaves recall rows unchanged. LastVisit and DueOn are
            // DateOnly values held as text.
            migrationBuilder.CreateTable(
                name: "PatientRecalls",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RuleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastVisit = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    DueOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    RemindedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    BookedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ConvertedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SentMessageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AppointmentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatientRecalls", x => x.Id);
                });

            // Amount is a text-stored decimal. InvoiceId and SessionId are not foreign keys, so
            // deleting an invoice or session leaves its payments in place.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    PaidAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    PaidYmd = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                });

            // Month is an integer with no check constraint. The unique index defined further down
            // allows one row per month.
            migrationBuilder.CreateTable(
                name: "PeriodLocks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    LockedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LockedBy = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PeriodLocks", x => x.Id);
                });

            // Payload is required. VisitDraftId is not a foreign key and may be null.
            migrationBuilder.CreateTable(
                name: "PerioExams",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VisitDraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PerioExams", x => x.Id);
                });

            // MonthlyPrice is a text-stored decimal. MaxClinics and MaxUsers are required integers
            // with no range check.
            migrationBuilder.CreateTable(
                name: "Plans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    IncludedModules = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    MonthlyPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    MaxClinics = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxUsers = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Plans", x => x.Id);
                });

            // PlatformUserId and TenantId are optional, so an audit row can name neither. Seq is a
            // plain column, not generated by the database.
            migrationBuilder.CreateTable(
                name: "PlatformAudit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PlatformUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Actor = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Action = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlatformAudit", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PlatformUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlatformUsers", x => x.Id);
                });

            // IssuedOn is a DateOnly held as text. VisitId is optional and not a foreign key.
            migrationBuilder.CreateTable(
                name: "Prescriptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VisitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PrescriberName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    IssuedOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Diagnosis = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    AllergyOverrideReason = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Prescriptions", x => x.Id);
                });

            // IntervalMonths is a plain integer, so zero or negative values are not rejected by
            // the database.
            migrationBuilder.CreateTable(
                name: "RecallRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IntervalMonths = table.Column<int>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecallRules", x => x.Id);
                });

            // Username, DisplayName and RoleKey are stored on the token row itself. Later changes
            // to the Users row do not alter existing token rows. UserId is not a foreign key.
            migrationBuilder.CreateTable(
                name: "RefreshTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Username = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    RoleKey = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RefreshTokens", x => x.Id);
                });

            // Refunds mirror Payments but require a Reason and IssuedBy. InvoiceId is not a
            // foreign key.
            migrationBuilder.CreateTable(
                name: "Refunds",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    RefundedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RefundedYmd = table.Column<int>(type: "INTEGER", nullable: false),
                    IssuedBy = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refunds", x => x.Id);
                });

            // Body is required text of any length. DeliveredAt and FailureReason are optional.
            migrationBuilder.CreateTable(
                name: "SentMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Channel = table.Column<int>(type: "INTEGER", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    SentAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DeliveredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ProviderMessageId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    FailureReason = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SentMessages", x => x.Id);
                });

            // Tax and DurationMinutes are required integers, and Category is required text. The
            // catalog has no unique index on Code.
            migrationBuilder.CreateTable(
                name: "ServiceCatalog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    Tax = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    ToothScoped = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceCatalog", x => x.Id);
                });

            // QtyReceived and QtyOnHand are separate text-stored decimals. No constraint ties one
            // to the other or keeps QtyOnHand above zero. Expiry is optional.
            migrationBuilder.CreateTable(
                name: "StockLots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LotNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Expiry = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    QtyReceived = table.Column<decimal>(type: "TEXT", nullable: false),
                    QtyOnHand = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReceivedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SupplierName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockLots", x => x.Id);
                });

            // Every reference here except MaterialId is nullable, so a movement may record only
            // the material, quantity and kind. UnitCost may also be null.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Qty = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitCost = table.Column<decimal>(type: "TEXT", nullable: true),
                    StockLotId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ServiceCatalogItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProviderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    VisitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                });

            // Price is stored on each subscription, separate from Plans.MonthlyPrice. Changing a
            // plan's price does not change existing subscriptions. PlanId and TenantId are not
            // foreign keys.
            migrationBuilder.CreateTable(
                name: "Subscriptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PlanId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BillingCycle = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    StartedOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    EndedOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Subscriptions", x => x.Id);
                });

            // Tenants are not scoped by clinic. OwnerId is not a foreign key. The Preconfig
            // columns are all nullable apart from PreconfigEnabled, so a tenant row can exist with
            // none of them set.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    TrialEndsOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PlatformDisabledModules = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SuspendedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SuspendReason = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    PreconfigEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    PreconfigClinicLegalName = table.Column<string>(type: "TEXT", nullable: true),
                    PreconfigVatNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PreconfigFiscalNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PreconfigVatRegime = table.Column<int>(type: "INTEGER", nullable: true),
                    PreconfigCurrency = table.Column<string>(type: "TEXT", nullable: true),
                    PreconfigProfileAppliedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                });

            // HomeLocationId is optional and not a foreign key to Locations.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    RoleKey = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    HomeLocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // CartJson is required and PerioJson optional. A draft must carry some cart text even
            // when empty. DiscountValue is a text-stored decimal, and InvoiceId has no foreign key
            // to Invoices.
            migrationBuilder.CreateTable(
                name: "VisitDrafts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppointmentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CartJson = table.Column<string>(type: "TEXT", nullable: false),
                    BaselineSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    PerioJson = table.Column<string>(type: "TEXT", nullable: true),
                    DiscountKind = table.Column<int>(type: "INTEGER", nullable: false),
                    DiscountValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VisitDrafts", x => x.Id);
                });

            // PatientId is optional and Name is required, so an entry can stand for someone with
            // no patient row.
            migrationBuilder.CreateTable(
                name: "Waitlist",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PatientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    IsUrgent = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Waitlist", x => x.Id);
                });

            // This table comes after CashboxSessions, so the referenced table already exists when
            // the constraint is declared. It has no ClinicId. Filtering movements by clinic has to
            // join through the session.
            migrationBuilder.CreateTable(
                name: "CashMovement",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashMovement", x => x.Id);
                    // A physical DELETE of a CashboxSessions row also deletes every CashMovement
                    // row with that SessionId. Setting IsDeleted on the session touches no
                    // movement, because referential actions fire only on real deletes. SessionId
                    // is NOT NULL, so a movement cannot exist without a session.
                    table.ForeignKey(
                        name: "FK_CashMovement_CashboxSessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "CashboxSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Patients follows Households, which HouseholdId references. GuardianPatientId points
            // back into this same table, which is declared inside this one CREATE TABLE. Balance
            // is a decimal held as text like the other money columns, so raw SQL ordering on it
            // compares strings.
            migrationBuilder.CreateTable(
                name: "Patients",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClinicId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    NameSearchKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Gender = table.Column<int>(type: "INTEGER", nullable: false),
                    DateOfBirth = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    NationalId = table.Column<string>(type: "TEXT", nullable: true),
                    Allergies = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Balance = table.Column<decimal>(type: "TEXT", nullable: false),
                    LastVisit = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    BillToCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    HouseholdId = table.Column<Guid>(type: "TEXT", nullable: true),
                    GuardianPatientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AddressStreet = table.Column<string>(type: "TEXT", nullable: true),
                    AddressCity = table.Column<string>(type: "TEXT", nullable: true),
                    AddressPostalCode = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Patients", x => x.Id);
                    // A physical delete of a household keeps its patients and sets their
                    // HouseholdId to null. Marking the household IsDeleted leaves the patients'
                    // HouseholdId unchanged.
                    table.ForeignKey(
                        name: "FK_Patients_Households_HouseholdId",
                        column: x => x.HouseholdId,
                        principalTable: "Households",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // No onDelete is given, so the action is NoAction. With enforcement on, a
                    // physical delete of a patient who is still named as another patient's
                    // GuardianPatientId fails until those rows are cleared. The constraint only
                    // checks that the Id exists in Patients. It does not compare ClinicId.
                    table.ForeignKey(
                        name: "FK_Patients_Patients_GuardianPatientId",
                        column: x => x.GuardianPatientId,
                        principalTable: "Patients",
                        principalColumn: "Id");
                });

            // InvoiceLine follows Invoices, its parent, and has no ClinicId of its own. LineNo has
            // no unique index, so the database accepts two lines with the same LineNo on one
            // invoice. Quantity is an integer, so fractional quantities cannot be stored here.
            migrationBuilder.CreateTable(
                name: "InvoiceLine",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LineNo = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    Tax = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceLine", x => x.Id);
                    // A physical delete of an invoice removes all its lines in the same statement.
                    // Setting IsDeleted on the invoice leaves the lines as they are.
                    table.ForeignKey(
                        name: "FK_InvoiceLine_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PatientMedications follows MedicalHistories, its parent, and carries no ClinicId or
            // PatientId. Both are reached through the history row.
            migrationBuilder.CreateTable(
                name: "PatientMedications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MedicalHistoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Dose = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Note = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatientMedications", x => x.Id);
                    // A physical delete of a medical history row removes its medication rows.
                    // Because MedicalHistories allows one row per clinic and patient, that covers
                    // every medication stored for that patient.
                    table.ForeignKey(
                        name: "FK_PatientMedications_MedicalHistories_MedicalHistoryId",
                        column: x => x.MedicalHistoryId,
                        principalTable: "MedicalHistories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PrescriptionItem follows Prescriptions, its parent. LineNo is not unique and
            // Quantity may be null, so an item without a count is a valid row.
            migrationBuilder.CreateTable(
                name: "PrescriptionItem",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PrescriptionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LineNo = table.Column<int>(type: "INTEGER", nullable: false),
                    DrugName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Dosage = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Frequency = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Duration = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: true),
                    Instructions = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrescriptionItem", x => x.Id);
                    // A physical delete of a prescription removes its items. A soft delete through
                    // IsDeleted does not.
                    table.ForeignKey(
                        name: "FK_PrescriptionItem_Prescriptions_PrescriptionId",
                        column: x => x.PrescriptionId,
                        principalTable: "Prescriptions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // At is a DateTimeOffset stored as text with its offset. Index order within a clinic
            // follows that text, which matches time order only when the rows share one offset.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_ClinicId_At",
                table: "AuditLog",
                columns: new[] { "ClinicId", "At" });

            migrationBuilder.CreateIndex(
                name: "IX_BillToCompanies_ClinicId_SortOrder",
                table: "BillToCompanies",
                columns: new[] { "ClinicId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_BlockedTimes_ClinicId",
                table: "BlockedTimes",
                column: "ClinicId");

            migrationBuilder.CreateIndex(
                name: "IX_BomLines_ClinicId_ServiceCatalogItemId",
                table: "BomLines",
                columns: new[] { "ClinicId", "ServiceCatalogItemId" });

            // LocationId is nullable, and rows with no location are included in the index. A
            // lookup for them must use IS NULL, because "= NULL" matches no row.
            migrationBuilder.CreateIndex(
                name: "IX_CashboxSessions_ClinicId_LocationId_Status",
                table: "CashboxSessions",
                columns: new[] { "ClinicId", "LocationId", "Status" });

            // At most one counter row exists per clinic per year. This includes rows marked
            // IsDeleted, since unique indexes here carry no filter.
            migrationBuilder.CreateIndex(
                name: "IX_CashboxZCounters_ClinicId_Year",
                table: "CashboxZCounters",
                columns: new[] { "ClinicId", "Year" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CashMovement_SessionId",
                table: "CashMovement",
                column: "SessionId");

            // The index is not unique, so the database does not reject two change rows with the
            // same Seq in one clinic. Reads by clinic in Seq order can walk it directly.
            migrationBuilder.CreateIndex(
                name: "IX_ChangeLog_ClinicId_Seq",
                table: "ChangeLog",
                columns: new[] { "ClinicId", "Seq" });

            // This index leads with PatientId, not ClinicId. A query filtered only by clinic
            // cannot seek on it. Sequence is not unique, so two entries for one patient may share
            // a value.
            migrationBuilder.CreateIndex(
                name: "IX_ChartEntries_PatientId_Sequence",
                table: "ChartEntries",
                columns: new[] { "PatientId", "Sequence" });

            migrationBuilder.CreateIndex(
                name: "IX_ClinicBankAccounts_ClinicId_SortOrder",
                table: "ClinicBankAccounts",
                columns: new[] { "ClinicId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_Clinics_TenantId",
                table: "Clinics",
                column: "TenantId");

            // One settings row per clinic, soft-deleted rows included.
            migrationBuilder.CreateIndex(
                name: "IX_ClinicSettings_ClinicId",
                table: "ClinicSettings",
                column: "ClinicId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_ClinicId_InvoiceId",
                table: "CreditNotes",
                columns: new[] { "ClinicId", "InvoiceId" });

            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_ClinicId_IssuedYmd",
                table: "CreditNotes",
                columns: new[] { "ClinicId", "IssuedYmd" });

            // Credit note numbers are unique per clinic, but only within this table. The same
            // string can also appear in Invoices.Number without conflict. Rows marked IsDeleted
            // still hold their number, because the index has no filter.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_ClinicId_Number",
                table: "CreditNotes",
                columns: new[] { "ClinicId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Expenses_ClinicId_Date",
                table: "Expenses",
                columns: new[] { "ClinicId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_Households_ClinicId_Name",
                table: "Households",
                columns: new[] { "ClinicId", "Name" });

            // Key is unique per clinic whatever the Method and Path. Reusing one key on another
            // path hits the same row, or fails on insert. ExpiresAt is not part of the index, so
            // an expired record still holds its key until the row is physically removed.
            migrationBuilder.CreateIndex(
                name: "IX_IdempotencyRecords_ClinicId_Key",
                table: "IdempotencyRecords",
                columns: new[] { "ClinicId", "Key" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLine_InvoiceId",
                table: "InvoiceLine",
                column: "InvoiceId");

            // The key is ClinicId, Series and Year only. LocationId and Prefix are left out, so
            // two counters for the same series and year that differ only by location or prefix
            // break the index. The second insert is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceNumberCounters_ClinicId_Series_Year",
                table: "InvoiceNumberCounters",
                columns: new[] { "ClinicId", "Series", "Year" },
                unique: true);

            // IssuedYmd is an integer, so range filters on it within a clinic compare numbers, not
            // text.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ClinicId_IssuedYmd",
                table: "Invoices",
                columns: new[] { "ClinicId", "IssuedYmd" });

            // Invoice numbers are unique within a clinic, and two clinics may use the same number.
            // A soft-deleted invoice keeps its number, so issuing that number again fails at the
            // database. Under SQLite's default BINARY collation, numbers differing only in letter
            // case count as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ClinicId_Number",
                table: "Invoices",
                columns: new[] { "ClinicId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ClinicId_PatientId",
                table: "Invoices",
                columns: new[] { "ClinicId", "PatientId" });

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ClinicId_ProviderId",
                table: "Invoices",
                columns: new[] { "ClinicId", "ProviderId" });

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ClinicId_Status",
                table: "Invoices",
                columns: new[] { "ClinicId", "Status" });

            // One invoice template per clinic, soft-deleted rows included.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceTemplates_ClinicId",
                table: "InvoiceTemplates",
                column: "ClinicId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LicenseGrants_ClinicId",
                table: "LicenseGrants",
                column: "ClinicId");

            // KeyHash is unique across every clinic and tenant, not per clinic. A hash can appear
            // in only one grant row, revoked or not.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseGrants_KeyHash",
                table: "LicenseGrants",
                column: "KeyHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LicenseGrants_TenantId",
                table: "LicenseGrants",
                column: "TenantId");

            // SKUs are unique per clinic and compared byte for byte. Values differing only in
            // case, for example "ab" and "AB", are two different SKUs.
            migrationBuilder.CreateIndex(
                name: "IX_Materials_ClinicId_Sku",
                table: "Materials",
                columns: new[] { "ClinicId", "Sku" },
                unique: true);

            // One medical history row per patient within a clinic, counting soft-deleted rows.
            // Recreating a history for a patient whose old row is only flagged deleted fails.
            migrationBuilder.CreateIndex(
                name: "IX_MedicalHistories_ClinicId_PatientId",
                table: "MedicalHistories",
                columns: new[] { "ClinicId", "PatientId" },
                unique: true);

            // Key is unique per clinic across all channels. A clinic can store only one template
            // per key, not one per key and channel.
            migrationBuilder.CreateIndex(
                name: "IX_MessageTemplates_ClinicId_Key",
                table: "MessageTemplates",
                columns: new[] { "ClinicId", "Key" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_NoteTemplates_ClinicId_SortOrder",
                table: "NoteTemplates",
                columns: new[] { "ClinicId", "SortOrder" });

            // One opt-in row per patient per channel per clinic. A second insert for the same
            // three values fails, so changes to an existing state must update that row.
            migrationBuilder.CreateIndex(
                name: "IX_OptInStates_ClinicId_PatientId_Channel",
                table: "OptInStates",
                columns: new[] { "ClinicId", "PatientId", "Channel" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PatientFiles_ClinicId_PatientId",
                table: "PatientFiles",
                columns: new[] { "ClinicId", "PatientId" });

            // This index extends the clinic and patient pair with Fdi. Lookups that also give Fdi
            // can seek on all three columns.
            migrationBuilder.CreateIndex(
                name: "IX_PatientFiles_ClinicId_PatientId_Fdi",
                table: "PatientFiles",
                columns: new[] { "ClinicId", "PatientId", "Fdi" });

            migrationBuilder.CreateIndex(
                name: "IX_PatientMedications_MedicalHistoryId",
                table: "PatientMedications",
                column: "MedicalHistoryId");

            migrationBuilder.CreateIndex(
                name: "IX_PatientRecalls_ClinicId_DueOn",
                table: "PatientRecalls",
                columns: new[] { "ClinicId", "DueOn" });

            // Patient codes are unique per clinic, case-sensitive and held by soft-deleted
            // patients too. The 16-character limit on Code is not checked by SQLite.
            migrationBuilder.CreateIndex(
                name: "IX_Patients_ClinicId_Code",
                table: "Patients",
                columns: new[] { "ClinicId", "Code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Patients_GuardianPatientId",
                table: "Patients",
                column: "GuardianPatientId");

            migrationBuilder.CreateIndex(
                name: "IX_Patients_HouseholdId",
                table: "Patients",
                column: "HouseholdId");

            // NameSearchKey is indexed on its own, not behind ClinicId. Seeks on it cover rows
            // from every clinic unless the query adds a clinic filter.
            migrationBuilder.CreateIndex(
                name: "IX_Patients_NameSearchKey",
                table: "Patients",
                column: "NameSearchKey");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_ClinicId_InvoiceId",
                table: "Payments",
                columns: new[] { "ClinicId", "InvoiceId" });

            migrationBuilder.CreateIndex(
                name: "IX_Payments_ClinicId_PaidYmd",
                table: "Payments",
                columns: new[] { "ClinicId", "PaidYmd" });

            // Payments.SessionId is indexed but has no foreign key. Deleting a cashbox session
            // leaves its payments in place, still pointing at the removed Id, unlike CashMovement,
            // which cascades.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_SessionId",
                table: "Payments",
                column: "SessionId");

            // One lock row per clinic, year and month. Month is a plain integer with no range
            // check in the database.
            migrationBuilder.CreateIndex(
                name: "IX_PeriodLocks_ClinicId_Year_Month",
                table: "PeriodLocks",
                columns: new[] { "ClinicId", "Year", "Month" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PerioExams_PatientId",
                table: "PerioExams",
                column: "PatientId");

            // Plan keys are unique globally. Plans carry no ClinicId or TenantId.
            migrationBuilder.CreateIndex(
                name: "IX_Plans_Key",
                table: "Plans",
                column: "Key",
                unique: true);

            // Seq is indexed without uniqueness, so duplicate values are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_PlatformAudit_Seq",
                table: "PlatformAudit",
                column: "Seq");

            // Platform usernames are unique across the whole database, not per clinic or tenant.
            migrationBuilder.CreateIndex(
                name: "IX_PlatformUsers_Username",
                table: "PlatformUsers",
                column: "Username",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PrescriptionItem_PrescriptionId",
                table: "PrescriptionItem",
                column: "PrescriptionId");

            migrationBuilder.CreateIndex(
                name: "IX_Prescriptions_ClinicId_IssuedOn",
                table: "Prescriptions",
                columns: new[] { "ClinicId", "IssuedOn" });

            migrationBuilder.CreateIndex(
                name: "IX_Prescriptions_ClinicId_PatientId",
                table: "Prescriptions",
                columns: new[] { "ClinicId", "PatientId" });

            // TokenHash is unique across all clinics. A revoked token row still holds its hash
            // until deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RefreshTokens_TokenHash",
                table: "RefreshTokens",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_ClinicId_InvoiceId",
                table: "Refunds",
                columns: new[] { "ClinicId", "InvoiceId" });

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_ClinicId_RefundedYmd",
                table: "Refunds",
                columns: new[] { "ClinicId", "RefundedYmd" });

            migrationBuilder.CreateIndex(
                name: "IX_SentMessages_ClinicId_PatientId",
                table: "SentMessages",
                columns: new[] { "ClinicId", "PatientId" });

            // ProviderMessageId is nullable and not unique. Rows without one all share the null
            // entry, and the database allows two messages with the same id.
            migrationBuilder.CreateIndex(
                name: "IX_SentMessages_ProviderMessageId",
                table: "SentMessages",
                column: "ProviderMessageId");

            migrationBuilder.CreateIndex(
                name: "IX_ServiceCatalog_ClinicId_SortOrder",
                table: "ServiceCatalog",
                columns: new[] { "ClinicId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_StockLots_ClinicId_MaterialId",
                table: "StockLots",
                columns: new[] { "ClinicId", "MaterialId" });

            // StockMovements has no foreign keys. MaterialId, StockLotId, ServiceCatalogItemId and
            // VisitId are indexed for lookups only, and deleting the referenced rows leaves
            // movements unchanged.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_MaterialId",
                table: "StockMovements",
                column: "MaterialId");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_ServiceCatalogItemId",
                table: "StockMovements",
                column: "ServiceCatalogItemId");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_StockLotId",
                table: "StockMovements",
                column: "StockLotId");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_VisitId",
                table: "StockMovements",
                column: "VisitId");

            // Rows with a null EndedOn are included. Finding those needs IS NULL, not an equality
            // test.
            migrationBuilder.CreateIndex(
                name: "IX_Subscriptions_TenantId_EndedOn",
                table: "Subscriptions",
                columns: new[] { "TenantId", "EndedOn" });

            migrationBuilder.CreateIndex(
                name: "IX_Tenants_OwnerId",
                table: "Tenants",
                column: "OwnerId");

            // Usernames are unique only within a clinic, so two clinics may each have a user with
            // the same name. The comparison is case-sensitive.
            migrationBuilder.CreateIndex(
                name: "IX_Users_ClinicId_Username",
                table: "Users",
                columns: new[] { "ClinicId", "Username" },
                unique: true);

            // The index is not unique. The database puts no limit on how many drafts a patient has
            // in any one status.
            migrationBuilder.CreateIndex(
                name: "IX_VisitDrafts_PatientId_Status",
                table: "VisitDrafts",
                columns: new[] { "PatientId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_Waitlist_ClinicId_Status",
                table: "Waitlist",
                columns: new[] { "ClinicId", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references are dropped first, together with the four child
            // tables CashMovement, InvoiceLine, PatientMedications and PrescriptionItem. The five
            // parent tables come last. With SQLite foreign key enforcement on, DROP TABLE first
            // deletes every row. Dropping a parent while its children still exist would run the
            // cascade or set-null actions against them, so keep children ahead of their parents
            // when reordering. Each table's indexes go with it, which is why Down has no DropIndex
            // calls. Running Down removes every table and every row this migration created.
            migrationBuilder.DropTable(
                name: "Appointments");

            migrationBuilder.DropTable(
                name: "AuditLog");

            migrationBuilder.DropTable(
                name: "BillToCompanies");

            migrationBuilder.DropTable(
                name: "BlockedTimes");

            migrationBuilder.DropTable(
                name: "BomLines");

            migrationBuilder.DropTable(
                name: "CashboxZCounters");

            // CashMovement must go before CashboxSessions, which is dropped near the end of Down.
            migrationBuilder.DropTable(
                name: "CashMovement");

            migrationBuilder.DropTable(
                name: "ChangeLog");

            migrationBuilder.DropTable(
                name: "ChartEntries");

            migrationBuilder.DropTable(
                name: "ClinicBankAccounts");

            migrationBuilder.DropTable(
                name: "Clinics");

            migrationBuilder.DropTable(
                name: "ClinicSettings");

            migrationBuilder.DropTable(
                name: "CreditNotes");

            migrationBuilder.DropTable(
                name: "CustomRoles");

            migrationBuilder.DropTable(
                name: "Expenses");

            migrationBuilder.DropTable(
                name: "IdempotencyRecords");

            migrationBuilder.DropTable(
                name: "InvoiceLine");

            migrationBuilder.DropTable(
                name: "InvoiceNumberCounters");

            migrationBuilder.DropTable(
                name: "InvoiceTemplates");

            migrationBuilder.DropTable(
                name: "LabCases");

            migrationBuilder.DropTable(
                name: "LicenseGrants");

            migrationBuilder.DropTable(
                name: "Locations");

            migrationBuilder.DropTable(
                name: "Materials");

            migrationBuilder.DropTable(
                name: "MessageTemplates");

            migrationBuilder.DropTable(
                name: "NoteTemplates");

            migrationBuilder.DropTable(
                name: "OptInStates");

            migrationBuilder.DropTable(
                name: "Owners");

            migrationBuilder.DropTable(
                name: "PatientFiles");

            migrationBuilder.DropTable(
                name: "PatientMedications");

            migrationBuilder.DropTable(
                name: "PatientRecalls");

            // Patients is dropped before Households, its set-null parent. Its reference to itself
            // needs no separate step because the whole table goes at once.
            migrationBuilder.DropTable(
                name: "Patients");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "PeriodLocks");

            migrationBuilder.DropTable(
                name: "PerioExams");

            migrationBuilder.DropTable(
                name: "Plans");

            migrationBuilder.DropTable(
                name: "PlatformAudit");

            migrationBuilder.DropTable(
                name: "PlatformUsers");

            migrationBuilder.DropTable(
                name: "PrescriptionItem");

            migrationBuilder.DropTable(
                name: "RecallRules");

            migrationBuilder.DropTable(
                name: "RefreshTokens");

            migrationBuilder.DropTable(
                name: "Refunds");

            migrationBuilder.DropTable(
                name: "SentMessages");

            migrationBuilder.DropTable(
                name: "ServiceCatalog");

            migrationBuilder.DropTable(
                name: "StockLots");

            migrationBuilder.DropTable(
                name: "StockMovements");

            migrationBuilder.DropTable(
                name: "Subscriptions");

            migrationBuilder.DropTable(
                name: "Tenants");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "VisitDrafts");

            migrationBuilder.DropTable(
                name: "Waitlist");

            // CashboxSessions is dropped only after CashMovement, whose cascading foreign key
            // points at it.
            migrationBuilder.DropTable(
                name: "CashboxSessions");

            // Invoices is dropped only after InvoiceLine, which holds a cascading foreign key to
            // it.
            migrationBuilder.DropTable(
                name: "Invoices");

            // MedicalHistories is dropped only after PatientMedications, which references it.
            migrationBuilder.DropTable(
                name: "MedicalHistories");

            // Households is dropped only after Patients, whose HouseholdId uses a set-null foreign
            // key to it.
            migrationBuilder.DropTable(
                name: "Households");

            // Prescriptions is dropped only after PrescriptionItem, which references it.
            migrationBuilder.DropTable(
                name: "Prescriptions");
        }
    }
}
