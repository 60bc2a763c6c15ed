/*
 * Holds one cash register row with income and expense decimals, and trimmed forms of its two text
 * fields.
 */
using System;

namespace CYRIVIA.Application.DTOs.Migration
{
    public class ValretorCashRegisterDto
    {
        public string KB_CHNO { get; set; } = string.Empty;
        public string KB_CHADI { get; set; } = string.Empty;
        public decimal KB_GELIR { get; set; }
        public decimal KB_GIDER { get; set; }
        /// <summary>
        /// Computed on each read; setting KB_CHNO to null makes this throw.
        /// </summary>
        public string TrimmedChno => KB_CHNO.Trim();

        public string TrimmedChadi => KB_CHADI.Trim();

    }
}
