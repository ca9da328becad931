/*
 * Adds the table for job history entries, keyed by an auto-incrementing id and tied to its job
 * through ServiceId. Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Each job's history; its entries go with their job.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261021090000_AddServiceTimelines")]
    public class AddServiceTimelines : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The MySQL provider's identity annotation makes Id an auto-increment column; every
            // column, Note included, is required.
            migrationBuilder.CreateTable("ServiceTimelines", table => new
            {
                Id = table.Column<int>(nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                ServiceId = table.Column<int>(nullable: false),
                CreatedDate = table.Column<DateTime>(nullable: false),
                Note = table.Column<string>(nullable: false)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_ServiceTimelines", x => x.Id);
                // Cascade makes the database delete a job's entries along with the job, so the job
                // delete route needs no step of its own for them.
                table.ForeignKey("FK_ServiceTimelines_Services_ServiceId", x => x.ServiceId, "Services", "Id", onDelete: ReferentialAction.Cascade);
            });
        }

        /// <summary>
        /// Reverting drops the table together with every entry in it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("ServiceTimelines");
        }
    }
}
