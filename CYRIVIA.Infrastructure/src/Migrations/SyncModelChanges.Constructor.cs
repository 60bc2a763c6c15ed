/*
 * Declares part of an Entity Framework Core migration class and gives it a public parameterless
 * constructor.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    public partial class SyncModelChanges : Migration
    {
        /// <summary>
        /// The empty body sets no state, so creating this migration has no side effects.
        /// </summary>
        public SyncModelChanges()
        {
        }
    }
}
