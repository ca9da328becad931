using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Persistence.Migrations
{
    public partial class InitialLiteSchema : Migration
    {
        /// <summary>
        /// Drops every table the initial schema created, in an order where each table goes before
        /// any table it may reference, so MySQL foreign key checks never block a drop.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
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
            // Roles and users go only after the claim, login, role-link and token tables that
            // point at them are gone.
            migrationBuilder.DropTable("AspNetRoles");
            migrationBuilder.DropTable("AspNetUsers");
            migrationBuilder.DropTable("Contracts");
            migrationBuilder.DropTable("M_IssueTypes");
            migrationBuilder.DropTable("M_ServiceStatuses");
            migrationBuilder.DropTable("M_ServiceTypes");
            // Customers are dropped after Contracts, and the M_ lookup lists after the tables that
            // use them.
            migrationBuilder.DropTable("Customers");
            migrationBuilder.DropTable("M_ContractTypes");
            migrationBuilder.DropTable("M_PeriodSpans");
            migrationBuilder.DropTable("M_ProductServiceItems");
            migrationBuilder.DropTable("M_Areas");
        }
    }
}
