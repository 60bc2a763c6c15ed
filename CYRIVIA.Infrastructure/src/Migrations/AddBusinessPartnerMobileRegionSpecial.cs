/*
 * Adds three nullable text columns to MDM.BusinessPartners and creates seven tables in the dbo and
 * Communication schemas, each through raw SQL that runs only when the table is not already found.
 * Every table Up creates is tagged with a table-level CreatedBy extended property holding the
 * migration id, and Down reads that tag to drop only tables this migration made, dependents first,
 * before dropping the three columns with no check. Up must keep the schema step before the
 * Communication tables, and each referenced table before the table that points at it.
 * MDM.Currencies, MDM.BusinessPartners and System.Users must already exist for the foreign keys to
 * be created.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260304161023_AddBusinessPartnerMobileRegionSpecial")]
    public partial class AddBusinessPartnerMobileRegionSpecial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Runs first because the InternalMessages, InternalMessageRecipients and UserTasks
            // blocks below create their tables in the Communication schema and would fail without
            // it. Down has no matching step, so the schema stays after a rollback.
            migrationBuilder.EnsureSchema(
                name: "Communication");

            // Unlike the tables below, this column is added with no existence check, so Up fails
            // if BusinessPartners already has a MobilePhone column. Because the column is
            // nullable, existing partner rows get NULL and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "MobilePhone",
                schema: "MDM",
                table: "BusinessPartners",
                type: "nvarchar(max)",
                nullable: true);

            // Same rule as MobilePhone: nullable nvarchar(max), existing rows read NULL, and no
            // guard against the column already being there.
            migrationBuilder.AddColumn<string>(
                name: "RegionCode",
                schema: "MDM",
                table: "BusinessPartners",
                type: "nvarchar(max)",
                nullable: true);

            // Last of the three column additions; Down removes all three again, each in its own
            // DropColumn call, after the tables are handled.
            migrationBuilder.AddColumn<string>(
                name: "SpecialCode",
                schema: "MDM",
                table: "BusinessPartners",
                type: "nvarchar(max)",
                nullable: true);

            // Each table below is created inside an IF NOT EXISTS block, so a database that
            // already has the table keeps it and its data unchanged; a table created here gets a
            // CreatedBy property naming this migration, which Down reads. Here the check matches on
            // table name only, so a CashRegisters table in any schema skips creation of the dbo
            // one.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CashRegisters')
                BEGIN
                    CREATE TABLE [dbo].[CashRegisters] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [Code] nvarchar(max) NOT NULL,
                        [Name] nvarchar(max) NOT NULL,
                        [CurrencyId] int NOT NULL,
                        [OpeningBalance] decimal(18,4) NOT NULL,
                        [CurrentBalance] decimal(18,4) NOT NULL,
                        [ResponsibleUserId] nvarchar(max) NULL,
                        [BranchCode] nvarchar(max) NULL,
                        [Description] nvarchar(max) NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_CashRegisters] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_CashRegisters_Currencies_CurrencyId] FOREIGN KEY ([CurrencyId]) REFERENCES [MDM].[Currencies]([Id])
                    );
                    CREATE INDEX [IX_CashRegisters_CurrencyId] ON [dbo].[CashRegisters]([CurrencyId]);
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'dbo', @level1type = N'TABLE', @level1name = N'CashRegisters';
                END
            ");

            // Must run after the CashRegisters block, because CashRegisterId is a foreign key to
            // [dbo].[CashRegisters]. CustomerId and SupplierId both point at MDM.BusinessPartners
            // and are nullable, so a row may name neither, one or both partners. Each of the three
            // key columns gets its own index. The check matches on table name alone, so a
            // CashTransactions table in any schema skips this block. Amount and BalanceAfter use
            // decimal(18,4): four digits after the point and at most fourteen before it, so
            // 12345.6789 is stored exactly.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CashTransactions')
                BEGIN
                    CREATE TABLE [dbo].[CashTransactions] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [CashRegisterId] int NOT NULL,
                        [TransactionNumber] nvarchar(max) NOT NULL,
                        [TransactionDate] datetime2 NOT NULL,
                        [TransactionType] int NOT NULL,
                        [Amount] decimal(18,4) NOT NULL,
                        [BalanceAfter] decimal(18,4) NOT NULL,
                        [Description] nvarchar(max) NOT NULL,
                        [DocumentType] nvarchar(max) NULL,
                        [DocumentId] int NULL,
                        [DocumentNumber] nvarchar(max) NULL,
                        [CustomerId] int NULL,
                        [SupplierId] int NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_CashTransactions] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_CashTransactions_CashRegisters_CashRegisterId] FOREIGN KEY ([CashRegisterId]) REFERENCES [dbo].[CashRegisters]([Id]),
                        CONSTRAINT [FK_CashTransactions_BusinessPartners_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [MDM].[BusinessPartners]([Id]),
                        CONSTRAINT [FK_CashTransactions_BusinessPartners_SupplierId] FOREIGN KEY ([SupplierId]) REFERENCES [MDM].[BusinessPartners]([Id])
                    );
                    CREATE INDEX [IX_CashTransactions_CashRegisterId] ON [dbo].[CashTransactions]([CashRegisterId]);
                    CREATE INDEX [IX_CashTransactions_CustomerId] ON [dbo].[CashTransactions]([CustomerId]);
                    CREATE INDEX [IX_CashTransactions_SupplierId] ON [dbo].[CashTransactions]([SupplierId]);
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'dbo', @level1type = N'TABLE', @level1name = N'CashTransactions';
                END
            ");

            // This check, unlike the dbo ones, also matches on schema, so only
            // Communication.InternalMessages skips creation. ParentMessageId references this same
            // table, which lets a message point at another message row. It is nullable, so a row
            // with no parent is allowed. SenderId is required and must match a row in
            // [System].[Users]. The CreatedDate index lets queries ordered or filtered by creation
            // time avoid a full scan.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Communication' AND TABLE_NAME = 'InternalMessages')
                BEGIN
                    CREATE TABLE [Communication].[InternalMessages] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [SenderId] int NOT NULL,
                        [Subject] nvarchar(max) NOT NULL,
                        [Body] nvarchar(max) NOT NULL,
                        [Category] int NOT NULL,
                        [Priority] int NOT NULL,
                        [ParentMessageId] int NULL,
                        [RelatedEntityType] nvarchar(max) NULL,
                        [RelatedEntityId] int NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_InternalMessages] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_InternalMessages_InternalMessages_ParentMessageId] FOREIGN KEY ([ParentMessageId]) REFERENCES [Communication].[InternalMessages]([Id]),
                        CONSTRAINT [FK_InternalMessages_Users_SenderId] FOREIGN KEY ([SenderId]) REFERENCES [System].[Users]([Id])
                    );
                    CREATE INDEX [IX_InternalMessages_CreatedDate] ON [Communication].[InternalMessages]([CreatedDate]);
                    CREATE INDEX [IX_InternalMessages_ParentMessageId] ON [Communication].[InternalMessages]([ParentMessageId]);
                    CREATE INDEX [IX_InternalMessages_SenderId] ON [Communication].[InternalMessages]([SenderId]);
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'Communication', @level1type = N'TABLE', @level1name = N'InternalMessages';
                END
            ");

            // Must run after the InternalMessages block, since MessageId is a foreign key to it;
            // one message can have many recipient rows. RecipientUserId has no foreign key, only
            // an index. The composite index leads with RecipientUserId, so a lookup such as
            // RecipientUserId = 7 AND IsRead = 0 seeks directly, and a lookup by RecipientUserId
            // alone can still use it. IsRead, IsArchived and IsDeleted are all NOT NULL with no
            // default, so every insert must supply them.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Communication' AND TABLE_NAME = 'InternalMessageRecipients')
                BEGIN
                    CREATE TABLE [Communication].[InternalMessageRecipients] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [MessageId] int NOT NULL,
                        [RecipientUserId] int NOT NULL,
                        [IsRead] bit NOT NULL,
                        [ReadAt] datetime2 NULL,
                        [IsArchived] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        CONSTRAINT [PK_InternalMessageRecipients] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_InternalMessageRecipients_InternalMessages_MessageId] FOREIGN KEY ([MessageId]) REFERENCES [Communication].[InternalMessages]([Id])
                    );
                    CREATE INDEX [IX_InternalMessageRecipients_MessageId] ON [Communication].[InternalMessageRecipients]([MessageId]);
                    CREATE INDEX [IX_InternalMessageRecipients_RecipientUserId_IsRead] ON [Communication].[InternalMessageRecipients]([RecipientUserId], [IsRead]);
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'Communication', @level1type = N'TABLE', @level1name = N'InternalMessageRecipients';
                END
            ");

            // Matched on table name alone, so a PaymentReceipts table in any schema skips this
            // block. Apart from the primary key, the table has no constraints or indexes.
            // CustomerId, SupplierId, CurrencyId, BankAccountId, CashRegisterId and the three
            // transaction id columns are plain nullable ints with no foreign keys, so the database
            // does not check them. Amount, ExchangeRate and AmountInLocalCurrency are stored as
            // three separate decimal(18,4) values; nothing here ties the local amount to the other
            // two.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'PaymentReceipts')
                BEGIN
                    CREATE TABLE [dbo].[PaymentReceipts] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [ReceiptNumber] nvarchar(max) NOT NULL,
                        [ReceiptDate] datetime2 NOT NULL,
                        [ReceiptType] int NOT NULL,
                        [CustomerId] int NULL,
                        [SupplierId] int NULL,
                        [PaymentMethod] int NOT NULL,
                        [Amount] decimal(18,4) NOT NULL,
                        [CurrencyId] int NULL,
                        [ExchangeRate] decimal(18,4) NOT NULL,
                        [AmountInLocalCurrency] decimal(18,4) NOT NULL,
                        [BankAccountId] int NULL,
                        [CashRegisterId] int NULL,
                        [DocumentType] nvarchar(max) NULL,
                        [DocumentId] int NULL,
                        [DocumentNumber] nvarchar(max) NULL,
                        [Description] nvarchar(max) NULL,
                        [Notes] nvarchar(max) NULL,
                        [Status] int NOT NULL,
                        [BankTransactionId] int NULL,
                        [CashTransactionId] int NULL,
                        [CurrentAccountTransactionId] int NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_PaymentReceipts] PRIMARY KEY ([Id])
                    );
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'dbo', @level1type = N'TABLE', @level1name = N'PaymentReceipts';
                END
            ");

            // Matched on table name alone, like CashRegisters. Each side of a transfer has an
            // account type plus two nullable ids, one for a bank account and one for a cash
            // register. No foreign key or check constraint links the type to which id is filled,
            // so a row with both ids NULL is accepted. The table has no indexes apart from the
            // primary key, so lookups by source or target scan the whole table.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Transfers')
                BEGIN
                    CREATE TABLE [dbo].[Transfers] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [TransferNumber] nvarchar(max) NOT NULL,
                        [TransferDate] datetime2 NOT NULL,
                        [TransferType] int NOT NULL,
                        [SourceAccountType] int NOT NULL,
                        [SourceBankAccountId] int NULL,
                        [SourceCashRegisterId] int NULL,
                        [TargetAccountType] int NOT NULL,
                        [TargetBankAccountId] int NULL,
                        [TargetCashRegisterId] int NULL,
                        [Amount] decimal(18,4) NOT NULL,
                        [CurrencyId] int NULL,
                        [ExchangeRate] decimal(18,4) NOT NULL,
                        [Description] nvarchar(max) NULL,
                        [Notes] nvarchar(max) NULL,
                        [Status] int NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_Transfers] PRIMARY KEY ([Id])
                    );
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'dbo', @level1type = N'TABLE', @level1name = N'Transfers';
                END
            ");

            // Last table Up creates. Its check includes the schema, like the other Communication
            // tables. AssignedById and AssignedToId are required and indexed but have no foreign
            // keys. The composite index leads with Status, so a filter on Status alone, or Status
            // plus a DueDate range, can seek. ProgressPercentage is a plain NOT NULL int with no
            // range constraint, so values outside 0 to 100 are accepted.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Communication' AND TABLE_NAME = 'UserTasks')
                BEGIN
                    CREATE TABLE [Communication].[UserTasks] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [Title] nvarchar(max) NOT NULL,
                        [Description] nvarchar(max) NULL,
                        [AssignedById] int NOT NULL,
                        [AssignedToId] int NOT NULL,
                        [Status] int NOT NULL,
                        [Priority] int NOT NULL,
                        [DueDate] datetime2 NULL,
                        [CompletedDate] datetime2 NULL,
                        [Category] nvarchar(max) NULL,
                        [Notes] nvarchar(max) NULL,
                        [ProgressPercentage] int NOT NULL,
                        [RelatedEntityType] nvarchar(max) NULL,
                        [RelatedEntityId] int NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_UserTasks] PRIMARY KEY ([Id])
                    );
                    CREATE INDEX [IX_UserTasks_AssignedById] ON [Communication].[UserTasks]([AssignedById]);
                    CREATE INDEX [IX_UserTasks_AssignedToId] ON [Communication].[UserTasks]([AssignedToId]);
                    CREATE INDEX [IX_UserTasks_Status_DueDate] ON [Communication].[UserTasks]([Status], [DueDate]);
                    EXEC sys.sp_addextendedproperty @name = N'CreatedBy', @value = N'20260304161023_AddBusinessPartnerMobileRegionSpecial', @level0type = N'SCHEMA', @level0name = N'Communication', @level1type = N'TABLE', @level1name = N'UserTasks';
                END
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped with dependents before the tables they reference.
            // CashTransactions goes before CashRegisters and InternalMessageRecipients before
            // InternalMessages, because dropping a referenced table while a foreign key still
            // points at it fails. Moving a drop earlier than its dependents would break this
            // rollback.
            // A table is dropped only if Up created it (its CreatedBy property names this
            // migration); a table that was there before Up ran keeps its data.
            // InternalMessages is dropped only after its recipients. Its self-referencing key is
            // removed along with the table itself.
            migrationBuilder.Sql(@"
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[dbo].[CashTransactions]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [dbo].[CashTransactions];
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[Communication].[InternalMessageRecipients]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [Communication].[InternalMessageRecipients];
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[dbo].[PaymentReceipts]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [dbo].[PaymentReceipts];
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[dbo].[Transfers]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [dbo].[Transfers];
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[Communication].[UserTasks]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [Communication].[UserTasks];
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[Communication].[InternalMessages]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [Communication].[InternalMessages];
                IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE major_id = OBJECT_ID(N'[dbo].[CashRegisters]') AND minor_id = 0 AND name = N'CreatedBy' AND CAST(value AS nvarchar(128)) = N'20260304161023_AddBusinessPartnerMobileRegionSpecial')
                    DROP TABLE [dbo].[CashRegisters];
            ");

            // Column drops come after the table drops and run with no existence or ownership
            // check, so any values stored in MobilePhone are lost on rollback, and Down fails if
            // the column is already gone.
            migrationBuilder.DropColumn(
                name: "MobilePhone",
                schema: "MDM",
                table: "BusinessPartners");

            // Same as MobilePhone: the column is removed with any RegionCode values it holds, and
            // there is no guard if the column is missing.
            migrationBuilder.DropColumn(
                name: "RegionCode",
                schema: "MDM",
                table: "BusinessPartners");

            // Final step of Down; after it, BusinessPartners has the columns it had before Up,
            // while the Communication schema remains.
            migrationBuilder.DropColumn(
                name: "SpecialCode",
                schema: "MDM",
                table: "BusinessPartners");
        }
    }
}
