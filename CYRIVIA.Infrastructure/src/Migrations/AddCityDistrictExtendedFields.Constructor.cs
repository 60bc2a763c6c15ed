/*
 * Gives the migration class an explicit parameterless constructor that only calls the base
 * Migration constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddCityDistrictExtendedFields : Migration
    {
        public AddCityDistrictExtendedFields()
            : base()
        {
        }
    }
}
