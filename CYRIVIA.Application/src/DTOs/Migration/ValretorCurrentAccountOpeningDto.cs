/*
 * Holds one current-account opening row with four decimal amounts and a trimmed form of its
 * number.
 */
using System;

namespace CYRIVIA.Application.DTOs.Migration
{
    public class ValretorCurrentAccountOpeningDto
    {
        public string CRD_CHNO { get; set; } = string.Empty;
        public string CRD_CHADI { get; set; } = string.Empty;
        public decimal CRD_BOR { get; set; }
        public decimal CRD_ALA { get; set; }
        public decimal CRD_DBOR { get; set; }
        public decimal CRD_DALA { get; set; }

        /// <summary>
        /// Recomputed on every read, so it follows later changes to CRD_CHNO; a null value makes it
        /// throw.
        /// </summary>
        public string TrimmedChno => CRD_CHNO.Trim();
    }
}
