/*
 * Builds an aging report of receivables or payables for each current account. The net open balance
 * of every account comes from its active transactions. That balance is then spread over the
 * account's invoices, newest first. Each share goes into a bucket by its due date, and anything
 * left over counts as Current. Partner names and codes are read separately and attached to each
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using SalesInvoiceStatus = CYRIVIA.Domain.Enums.InvoiceStatus;

namespace CYRIVIA.Desktop.Services.Accounting;

public static class AlacakYaslandirmaHesabi
{
	/// <summary>
	/// Light in-memory copy of one invoice, holding only the fields the allocation needs.
	/// </summary>
	private sealed class BorcBelgesi
	{
		public int Cari { get; set; }

		public int Id { get; set; }

		public DateTime Tarih { get; set; }

		public DateTime? Vade { get; set; }

		public decimal Tutar { get; set; }
	}

	/// <summary>
	/// With satici true this reads supplier transactions and purchase invoices, otherwise customer
	/// transactions and sales invoices. It returns one row per account that has active
	/// transactions, including accounts whose net is zero.
	/// </summary>
	public static async Task<List<AgingRow>> HesaplaAsync(CyriviaDbContext ctx, bool satici)
	{
		DateTime today = DateTime.Today;
		CurrentAccountType accountType = (satici ? CurrentAccountType.Supplier : CurrentAccountType.Customer);
		IQueryable<CurrentAccountTransaction> hareketler = from t in ctx.Set<CurrentAccountTransaction>().AsNoTracking()
			where t.AccountType == accountType && t.IsActive
			select t;
		// The sign is flipped by side so that a positive net always means an amount still owed:
		// credit minus debit for suppliers, debit minus credit for customers.
		var bakiyeler = await (satici ? from t in hareketler
			where t.SupplierId != null
			group t by t.SupplierId.Value into g
			select new { Cari = g.Key, Net = g.Sum((CurrentAccountTransaction x) => x.CreditAmount - x.DebitAmount) }
			: from t in hareketler
			where t.CustomerId != null
			group t by t.CustomerId.Value into g
			select new { Cari = g.Key, Net = g.Sum((CurrentAccountTransaction x) => x.DebitAmount - x.CreditAmount) }).ToListAsync();
		Dictionary<int, decimal> netler = bakiyeler.ToDictionary(x => x.Cari, x => x.Net);
		// When no account has transactions, the function returns an empty list and skips the
		// invoice and partner queries.
		if (netler.Count == 0)
		{
			return new List<AgingRow>();
		}
		List<int> cariIdler = netler.Keys.ToList();
		// Cancelled, draft, deleted and IADE invoices are excluded, so they never absorb any of
		// the balance.
		List<BorcBelgesi> arsivBelgeleri = await (satici ? ctx.Set<PurchaseInvoice>().AsNoTracking()
			.Where((PurchaseInvoice i) => i.Status != PurchaseInvoiceStatus.Cancelled && i.Status != PurchaseInvoiceStatus.Draft && !i.IsDeleted && i.InvoiceTypeCode != "IADE" && cariIdler.Contains(i.SupplierId))
			.Select((PurchaseInvoice i) => new BorcBelgesi
			{
				Cari = i.SupplierId,
				Tarih = i.InvoiceDate,
				Vade = i.DueDate,
				Tutar = i.TotalAmount,
				Id = i.Id
			}).ToListAsync() : ctx.Set<SalesInvoice>().AsNoTracking()
			.Where((SalesInvoice i) => i.Status != SalesInvoiceStatus.Cancelled && i.Status != SalesInvoiceStatus.Draft && !i.IsDeleted && i.InvoiceTypeCode != "IADE" && cariIdler.Contains(i.CustomerId))
			.Select((SalesInvoice i) => new BorcBelgesi
			{
				Cari = i.CustomerId,
				Tarih = i.InvoiceDate,
				Vade = i.DueDate,
				Tutar = i.TotalAmount,
				Id = i.Id
			}).ToListAsync());
		// Newest-first order, with Id breaking ties, means the open balance is assumed to come
		// from the most recent invoices.
		Dictionary<int, List<BorcBelgesi>> borclarCari = arsivBelgeleri.GroupBy((BorcBelgesi b) => b.Cari).ToDictionary((IGrouping<int, BorcBelgesi> g) => g.Key, (IGrouping<int, BorcBelgesi> g) => g.OrderByDescending((BorcBelgesi b) => b.Tarih).ThenByDescending((BorcBelgesi b) => b.Id).ToList());
		var meta = await ctx.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>().AsNoTracking()
			.Where((CYRIVIA.Domain.Entities.MDM.BusinessPartner x) => cariIdler.Contains(x.Id))
			.Select((CYRIVIA.Domain.Entities.MDM.BusinessPartner x) => new { x.Id, x.CompanyName, x.PartnerCode })
			.ToDictionaryAsync(x => x.Id, x => new { x.CompanyName, x.PartnerCode });
		List<AgingRow> satirlar = new List<AgingRow>(netler.Count);
		foreach (var (cari, net) in netler)
		{
			// If no partner is found, the row keeps an empty code and the placeholder name.
			meta.TryGetValue(cari, out var m);
			AgingRow satir = new AgingRow
			{
				CustomerId = cari,
				CustomerCode = (m?.PartnerCode ?? ""),
				CustomerName = (m?.CompanyName ?? "(cari yok)")
			};
			// A zero or credit balance is not aged; it is placed whole in Current.
			if (net <= 0m)
			{
				satir.Current = net;
				satirlar.Add(satir);
				continue;
			}
			decimal kalan = net;
			if (borclarCari.TryGetValue(cari, out var faturalar))
			{
				foreach (BorcBelgesi fatura in faturalar)
				{
					if (kalan <= 0m)
					{
						break;
					}
					// Example: with a net of 1500, a 1000 invoice due yesterday takes 1000 into
					// Days1To30. An older 800 invoice due 45 days ago then takes 500 into
					// Days31To60.
					decimal pay = Math.Min(fatura.Tutar, kalan);
					// Zero or negative invoice totals take no share.
					if (!(pay <= 0m))
					{
						kalan -= pay;
						KovayaEkle(satir, fatura.Vade ?? today, pay, today);
					}
				}
			}
			// Any balance that the invoices do not cover is treated as current.
			if (kalan > 0m)
			{
				satir.Current += kalan;
			}
			satirlar.Add(satir);
		}
		return satirlar;
	}

	/// <summary>
	/// A due date of today or later counts as Current. Otherwise the amount lands in the first band
	/// whose lower edge, 30, 60 or 90 days back, it still reaches, and anything older goes to
	/// Over90.
	/// </summary>
	private static void KovayaEkle(AgingRow satir, DateTime vade, decimal tutar, DateTime today)
	{
		if (vade >= today)
		{
			satir.Current += tutar;
		}
		else if (vade >= today.AddDays(-30.0))
		{
			satir.Days1To30 += tutar;
		}
		else if (vade >= today.AddDays(-60.0))
		{
			satir.Days31To60 += tutar;
		}
		else if (vade >= today.AddDays(-90.0))
		{
			satir.Days61To90 += tutar;
		}
		else
		{
			satir.Over90 += tutar;
		}
	}
}
