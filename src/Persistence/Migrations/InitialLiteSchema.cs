/*
 * Builds the initial MySQL schema: seven lookup lists, customers, contracts, service jobs,
 * announcements, a settings table, custom field names, refresh tokens and the standard ASP.NET
 * Core Identity user and role tables, then seeds three roles and four service statuses. Up is one
 * ordered list of operations: the lookup tables first, then customers, roles and users, contracts,
 * services, the standalone tables and the identity child tables, with the seed rows last. The
 * seeds must come after the tables they fill and after the ColorCode column. Auto-increment keys
 * come from the shared Identity helper. Down drops all 21 tables, each one before every table it
 * references, so no foreign key blocks a drop.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace Infrastructure.Persistence.Migrations
{
    public partial class InitialLiteSchema : Migration
    {
        /// <summary>
        /// Creates the lookup lists first and every table after the tables it references; no
        /// model is attached, so key strings are typed as varchar(255) to stay indexable.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The seven lookup lists share one shape: an auto-increment Id, a required Name of up
            // to 200 characters, an IsActive flag and a SortOrder. Each gets a primary key named
            // from its table, for example PK_M_Areas. Only M_ServiceStatuses receives rows in this
            // migration, so the other six start empty.
            foreach (var name in new[] { "M_Areas", "M_ContractTypes", "M_PeriodSpans", "M_IssueTypes", "M_ProductServiceItems", "M_ServiceTypes", "M_ServiceStatuses" })
            {
                migrationBuilder.CreateTable(name, table => new
                {
                    Id = Identity(table),
                    Name = table.Column<string>(maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(nullable: false),
                    SortOrder = table.Column<int>(nullable: false)
                }, constraints: table => table.PrimaryKey("PK_" + name, x => x.Id));
            }
            // Only the status list has a colour, so the column is added after the shared loop
            // rather than inside it. It must exist before the status seed at the end of Up, which
            // writes a ColorCode for each of its four rows.
            migrationBuilder.AddColumn<string>("ColorCode", "M_ServiceStatuses", maxLength: 20, nullable: true);

            // A customer may have no area, since AreaId is nullable. The key to M_Areas is why the
            // lookup loop has to run before this table is created.
            migrationBuilder.CreateTable("Customers", table => new
            {
                Id = Identity(table),
                Name = table.Column<string>(maxLength: 200, nullable: false),
                AreaId = table.Column<int>(nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_Customers", x => x.Id);
                // No onDelete is given, so the key keeps the default NoAction. An area still named
                // by a customer cannot be deleted, and nothing cascades.
                table.ForeignKey("FK_Customers_M_Areas_AreaId", x => x.AreaId, "M_Areas", "Id");
            });

            // Role keys are strings, not generated integers. The seed at the end of Up supplies
            // the ids admin, technician and superadmin, with upper-cased NormalizedName values.
            migrationBuilder.CreateTable("AspNetRoles", table => new
            {
                Id = table.Column<string>(type: "varchar(255)", nullable: false),
                Name = table.Column<string>(maxLength: 256, nullable: true),
                NormalizedName = table.Column<string>(maxLength: 256, nullable: true),
                ConcurrencyStamp = table.Column<string>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_AspNetRoles", x => x.Id));
            // Unique on the upper-cased role name, so two roles cannot share a name once it is
            // normalised. Rows with a null NormalizedName are not blocked by this index, because
            // MySQL unique indexes admit several NULLs.
            migrationBuilder.CreateIndex("RoleNameIndex", "AspNetRoles", "NormalizedName", unique: true);

            // Besides the standard identity columns, a user has required first and last names, an
            // IsActive flag and a creation time. No user row is seeded, so the table starts empty.
            migrationBuilder.CreateTable("AspNetUsers", table => new
            {
                Id = table.Column<string>(type: "varchar(255)", nullable: false),
                FirstName = table.Column<string>(nullable: false),
                LastName = table.Column<string>(nullable: false),
                Designation = table.Column<string>(nullable: true),
                IsActive = table.Column<bool>(nullable: false),
                CreatedOnUtc = table.Column<DateTime>(nullable: false),
                LastLoginAt = table.Column<DateTime>(nullable: true),
                UserName = table.Column<string>(maxLength: 256, nullable: true),
                NormalizedUserName = table.Column<string>(maxLength: 256, nullable: true),
                Email = table.Column<string>(maxLength: 256, nullable: true),
                NormalizedEmail = table.Column<string>(maxLength: 256, nullable: true),
                EmailConfirmed = table.Column<bool>(nullable: false),
                PasswordHash = table.Column<string>(nullable: true),
                SecurityStamp = table.Column<string>(nullable: true),
                ConcurrencyStamp = table.Column<string>(nullable: true),
                PhoneNumber = table.Column<string>(nullable: true),
                PhoneNumberConfirmed = table.Column<bool>(nullable: false),
                TwoFactorEnabled = table.Column<bool>(nullable: false),
                LockoutEnd = table.Column<DateTimeOffset>(nullable: true),
                LockoutEnabled = table.Column<bool>(nullable: false),
                AccessFailedCount = table.Column<int>(nullable: false)
            }, constraints: table => table.PrimaryKey("PK_AspNetUsers", x => x.Id));
            // The email index is not unique, so the database itself accepts two users with the
            // same normalised email. Only normalised user names are held unique, by the next
            // index.
            migrationBuilder.CreateIndex("EmailIndex", "AspNetUsers", "NormalizedEmail");
            migrationBuilder.CreateIndex("UserNameIndex", "AspNetUsers", "NormalizedUserName", unique: true);

            // Each contract must belong to a customer, while its area, type, period and product
            // are optional. Price and RemainingPayment hold up to 16 digits before the point and 2
            // after, at most 9999999999999999.99.
            migrationBuilder.CreateTable("Contracts", table => new
            {
                Id = Identity(table),
                ContractNo = table.Column<string>(maxLength: 50, nullable: false),
                CustomerId = table.Column<int>(nullable: false),
                AreaId = table.Column<int>(nullable: true),
                ContractTypeId = table.Column<int>(nullable: true),
                PeriodSpanId = table.Column<int>(nullable: true),
                ProductServiceItemId = table.Column<int>(nullable: true),
                SerialNo = table.Column<string>(maxLength: 100, nullable: true),
                ContactPerson = table.Column<string>(nullable: true),
                ContactNumber = table.Column<string>(nullable: true),
                Description = table.Column<string>(nullable: true),
                StartDate = table.Column<DateTime>(nullable: false),
                EndDate = table.Column<DateTime>(nullable: false),
                Price = table.Column<decimal>(precision: 18, scale: 2, nullable: false),
                RemainingPayment = table.Column<decimal>(precision: 18, scale: 2, nullable: false),
                Quantity = table.Column<int>(nullable: false)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_Contracts", x => x.Id);
                // These keys use NoAction, like every key in this migration except those on the
                // identity child tables. A customer or lookup row still named by a contract cannot
                // be deleted.
                table.ForeignKey("FK_Contracts_Customers_CustomerId", x => x.CustomerId, "Customers", "Id");
                table.ForeignKey("FK_Contracts_M_Areas_AreaId", x => x.AreaId, "M_Areas", "Id");
                table.ForeignKey("FK_Contracts_M_ContractTypes_ContractTypeId", x => x.ContractTypeId, "M_ContractTypes", "Id");
                table.ForeignKey("FK_Contracts_M_PeriodSpans_PeriodSpanId", x => x.PeriodSpanId, "M_PeriodSpans", "Id");
                table.ForeignKey("FK_Contracts_M_ProductServiceItems_ProductServiceItemId", x => x.ProductServiceItemId, "M_ProductServiceItems", "Id");
            });

            // A service job needs a customer and a status but may exist without a contract.
            // ServiceCharge, unlike a contract's Price, may be null.
            migrationBuilder.CreateTable("Services", table => new
            {
                Id = Identity(table),
                ServiceNo = table.Column<string>(maxLength: 50, nullable: false),
                CustomerId = table.Column<int>(nullable: false),
                ContractId = table.Column<int>(nullable: true),
                ProductServiceItemId = table.Column<int>(nullable: true),
                ServiceTypeId = table.Column<int>(nullable: true),
                IssueTypeId = table.Column<int>(nullable: true),
                AreaId = table.Column<int>(nullable: true),
                StatusId = table.Column<int>(nullable: false),
                // No key to AspNetUsers: SystemUserService refuses to delete a technician with jobs.
                TechnicianId = table.Column<string>(type: "varchar(255)", nullable: true),
                ContactPerson = table.Column<string>(nullable: true),
                ContactNumber = table.Column<string>(nullable: true),
                ReportedIssue = table.Column<string>(nullable: true),
                CreatedDate = table.Column<DateTime>(nullable: false),
                PlannedDate = table.Column<DateTime>(nullable: true),
                CloseDateTime = table.Column<DateTime>(nullable: true),
                ServiceCharge = table.Column<decimal>(precision: 18, scale: 2, nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_Services", x => x.Id);
                table.ForeignKey("FK_Services_Customers_CustomerId", x => x.CustomerId, "Customers", "Id");
                // Contracts has to be created before Services because of this key. Down reverses
                // the order and drops Services first.
                table.ForeignKey("FK_Services_Contracts_ContractId", x => x.ContractId, "Contracts", "Id");
                table.ForeignKey("FK_Services_M_ProductServiceItems_ProductServiceItemId", x => x.ProductServiceItemId, "M_ProductServiceItems", "Id");
                table.ForeignKey("FK_Services_M_ServiceTypes_ServiceTypeId", x => x.ServiceTypeId, "M_ServiceTypes", "Id");
                table.ForeignKey("FK_Services_M_IssueTypes_IssueTypeId", x => x.IssueTypeId, "M_IssueTypes", "Id");
                table.ForeignKey("FK_Services_M_Areas_AreaId", x => x.AreaId, "M_Areas", "Id");
                // StatusId is required, so inserting a service needs an existing status row. The
                // seed at the end of Up provides Ids 1 to 4.
                table.ForeignKey("FK_Services_M_ServiceStatuses_StatusId", x => x.StatusId, "M_ServiceStatuses", "Id");
            });

            // Announcements reference no other table, so their place in the order does not matter.
            // Type is plain text of up to 50 characters, not a key into a lookup list.
            migrationBuilder.CreateTable("SystemAnnouncements", table => new
            {
                Id = Identity(table),
                Title = table.Column<string>(maxLength: 200, nullable: false),
                Body = table.Column<string>(nullable: false),
                Type = table.Column<string>(maxLength: 50, nullable: false),
                PublishedDate = table.Column<DateTime>(nullable: false),
                ExpiryDate = table.Column<DateTime>(nullable: true),
                IsActive = table.Column<bool>(nullable: false),
                CreatedBy = table.Column<string>(nullable: true),
                CreatedDate = table.Column<DateTime>(nullable: false)
            }, constraints: table => table.PrimaryKey("PK_SystemAnnouncements", x => x.Id));

            // A single row, always Id 1, so the key is not generated.
            migrationBuilder.CreateTable("AppSettings", table => new
            {
                Id = table.Column<int>(nullable: false),
                CompanyName = table.Column<string>(nullable: true),
                CompanyAddress = table.Column<string>(nullable: true),
                CompanyPhone = table.Column<string>(nullable: true),
                CompanyEmail = table.Column<string>(nullable: true),
                LogoImage = table.Column<byte[]>(nullable: true),
                LogoContentType = table.Column<string>(maxLength: 100, nullable: true),
                MaxUsersAllowed = table.Column<int>(nullable: false),
                TechnicianRoleEnabled = table.Column<bool>(nullable: false),
                ContractPrefix = table.Column<string>(maxLength: 20, nullable: true),
                ServicePrefix = table.Column<string>(maxLength: 20, nullable: true),
                SubscriptionStartDate = table.Column<DateTime>(nullable: true),
                SubscriptionEndDate = table.Column<DateTime>(nullable: true),
                IsDemoMode = table.Column<bool>(nullable: false),
                DemoStartDate = table.Column<DateTime>(nullable: true),
                DemoDurationDays = table.Column<int>(nullable: true),
                ModifiedBy = table.Column<string>(nullable: true),
                ModifiedDate = table.Column<DateTime>(nullable: true)
            }, constraints: table => table.PrimaryKey("PK_AppSettings", x => x.Id));

            // The identity child tables come after both AspNetRoles and AspNetUsers, whose Id
            // columns their keys point at. Each foreign key column repeats varchar(255) so that
            // its type matches the referenced key.
            migrationBuilder.CreateTable("AspNetRoleClaims", table => new
            {
                Id = Identity(table),
                RoleId = table.Column<string>(type: "varchar(255)", nullable: false),
                ClaimType = table.Column<string>(nullable: true),
                ClaimValue = table.Column<string>(nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                // Cascade here, unlike the keys on the business tables: deleting a role also
                // removes its claims.
                table.ForeignKey("FK_AspNetRoleClaims_AspNetRoles_RoleId", x => x.RoleId, "AspNetRoles", "Id", onDelete: ReferentialAction.Cascade);
            });

            migrationBuilder.CreateTable("AspNetUserClaims", table => new
            {
                Id = Identity(table),
                UserId = table.Column<string>(type: "varchar(255)", nullable: false),
                ClaimType = table.Column<string>(nullable: true),
                ClaimValue = table.Column<string>(nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                // Deleting a user removes the user's claims. The logins, role links, tokens and
                // refresh tokens below cascade the same way.
                table.ForeignKey("FK_AspNetUserClaims_AspNetUsers_UserId", x => x.UserId, "AspNetUsers", "Id", onDelete: ReferentialAction.Cascade);
            });

            migrationBuilder.CreateTable("AspNetUserLogins", table => new
            {
                LoginProvider = table.Column<string>(type: "varchar(255)", nullable: false),
                ProviderKey = table.Column<string>(type: "varchar(255)", nullable: false),
                ProviderDisplayName = table.Column<string>(nullable: true),
                UserId = table.Column<string>(type: "varchar(255)", nullable: false)
            }, constraints: table =>
            {
                // The external provider and the key it issues together form the primary key, so
                // one external login can be attached to only one user.
                table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                table.ForeignKey("FK_AspNetUserLogins_AspNetUsers_UserId", x => x.UserId, "AspNetUsers", "Id", onDelete: ReferentialAction.Cascade);
            });

            migrationBuilder.CreateTable("AspNetUserRoles", table => new
            {
                UserId = table.Column<string>(type: "varchar(255)", nullable: false),
                RoleId = table.Column<string>(type: "varchar(255)", nullable: false)
            }, constraints: table =>
            {
                // The pair is the key, so a user holds a given role at most once but may hold many
                // roles. Deleting either the user or the role removes the link.
                table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                table.ForeignKey("FK_AspNetUserRoles_AspNetRoles_RoleId", x => x.RoleId, "AspNetRoles", "Id", onDelete: ReferentialAction.Cascade);
                table.ForeignKey("FK_AspNetUserRoles_AspNetUsers_UserId", x => x.UserId, "AspNetUsers", "Id", onDelete: ReferentialAction.Cascade);
            });

            migrationBuilder.CreateTable("AspNetUserTokens", table => new
            {
                UserId = table.Column<string>(type: "varchar(255)", nullable: false),
                LoginProvider = table.Column<string>(type: "varchar(255)", nullable: false),
                Name = table.Column<string>(type: "varchar(255)", nullable: false),
                Value = table.Column<string>(nullable: true)
            }, constraints: table =>
            {
                // Only one row is kept per user, provider and token name; a second row with the
                // same three values is rejected by the key.
                table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                table.ForeignKey("FK_AspNetUserTokens_AspNetUsers_UserId", x => x.UserId, "AspNetUsers", "Id", onDelete: ReferentialAction.Cascade);
            });

            // Each refresh token gets its own generated Id and a required expiry. The Token column
            // has no index or unique constraint here.
            migrationBuilder.CreateTable("RefreshTokens", table => new
            {
                Id = Identity(table),
                UserId = table.Column<string>(type: "varchar(255)", nullable: false),
                Token = table.Column<string>(maxLength: 200, nullable: false),
                ExpiresUtc = table.Column<DateTime>(nullable: false)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_RefreshTokens", x => x.Id);
                table.ForeignKey("FK_RefreshTokens_AspNetUsers_UserId", x => x.UserId, "AspNetUsers", "Id", onDelete: ReferentialAction.Cascade);
            });

            // Only a name is stored for each custom field definition. No table in this migration
            // references it by key.
            migrationBuilder.CreateTable("CustomFieldDefinitions", table => new
            {
                Id = Identity(table),
                Name = table.Column<string>(maxLength: 200, nullable: false)
            }, constraints: table => table.PrimaryKey("PK_CustomFieldDefinitions", x => x.Id));

            // No model is attached, so the data operations name their column types.
            migrationBuilder.InsertData("AspNetRoles", new[] { "Id", "Name", "NormalizedName" },
                new[] { "varchar(255)", "varchar(256)", "varchar(256)" }, new object[,]
            {
                { "admin", "Admin", "ADMIN" },
                { "technician", "Technician", "TECHNICIAN" },
                { "superadmin", "SuperAdmin", "SUPERADMIN" }
            });

            // ServiceRepository treats status 4 as closed.
            migrationBuilder.InsertData("M_ServiceStatuses", new[] { "Id", "Name", "IsActive", "SortOrder", "ColorCode" },
                new[] { "int", "varchar(200)", "tinyint(1)", "int", "varchar(20)" }, new object[,]
            {
                { 1, "Open", true, 1, "#0d6efd" },
                { 2, "Assigned", true, 2, "#6f42c1" },
                { 3, "In Progress", true, 3, "#fd7e14" },
                { 4, "Closed", true, 4, "#198754" }
            });
        }

        /// <summary>
        /// Each call starts a new non-nullable int column and tags it with the MySQL provider's
        /// IdentityColumn strategy, which makes it AUTO_INCREMENT. The anonymous-type property it
        /// is assigned to, Id in every use here, names the column. The Metadata using at the top
        /// supplies the strategy enum.
        /// </summary>
        private static OperationBuilder<AddColumnOperation> Identity(ColumnsBuilder table)
            => table.Column<int>(nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn);

        /// <summary>
        /// Reverses Up by dropping all 21 tables. Dropping a table also removes its indexes and
        /// seeded rows, so no DropIndex or DeleteData calls are needed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references go first: AppSettings, the identity child tables,
            // then the other leaf tables. Moving a referenced table above one of its dependants
            // would make MySQL refuse the drop.
            migrationBuilder.DropTable("AppSettings");
            migrationBuilder.DropTable("AspNetRoleClaims");
            migrationBuilder.DropTable("AspNetUserClaims");
            migrationBuilder.DropTable("AspNetUserLogins");
            migrationBuilder.DropTable("AspNetUserRoles");
            migrationBuilder.DropTable("AspNetUserTokens");
            migrationBuilder.DropTable("CustomFieldDefinitions");
            migrationBuilder.DropTable("RefreshTokens");
            migrationBuilder.DropTable("Services");
            migrationBuilder.DropTable("SystemAnnouncements");
            // AspNetRoles and AspNetUsers can go only now, after every claim, login, role link and
            // token table that pointed at them has been dropped.
            migrationBuilder.DropTable("AspNetRoles");
            migrationBuilder.DropTable("AspNetUsers");
            // Contracts goes after Services, which references it, and before Customers and the
            // lookup lists that it references.
            migrationBuilder.DropTable("Contracts");
            migrationBuilder.DropTable("M_IssueTypes");
            migrationBuilder.DropTable("M_ServiceStatuses");
            migrationBuilder.DropTable("M_ServiceTypes");
            // Customers goes after Contracts and Services, which both reference it, and before
            // M_Areas, which it references.
            migrationBuilder.DropTable("Customers");
            migrationBuilder.DropTable("M_ContractTypes");
            migrationBuilder.DropTable("M_PeriodSpans");
            migrationBuilder.DropTable("M_ProductServiceItems");
            // M_Areas is last because Customers, Contracts and Services all held keys to it.
            migrationBuilder.DropTable("M_Areas");
        }
    }
}
