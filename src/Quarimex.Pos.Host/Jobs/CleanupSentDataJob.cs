/*
 * Deletes orders older than the expiration period together with their transactions. An order is
 * skipped if any of its transactions is not yet exported. Ids of not-exported transactions are
 * loaded once up front. Each order's transactions are then removed inside its own transacted
 * block, and the order is removed only after that block deleted them. A failure on one order is
 * logged and the loop continues, and totals are logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO.Transaction;
using jalneLio.Common;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common.Logging;
using NHibernate;
using Resto.Framework.Common;

namespace Quarimex.Pos.Host.Jobs
{
	internal class CleanupSentDataJob : BaseJob
	{
		/// <summary>
		/// Set by the job factory from the POS settings when the job instance is created.
		/// </summary>
		public TimeSpan ExpirationPeriod
		{
			get; set;
		}

		protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
		{
			var expiredOrders = Repositories.Order.GetExpiredOrders(ExpirationPeriod);

			var succeededCount = 0;

			Log.Info(String.Format("Expired orders amount = {0}", expiredOrders.Count));

			HashSet<Guid> notExportedTransactionIds = new HashSet<Guid>();

			// Int32.MaxValue as the limit fetches every not-exported transaction, so the per-order
			// checks below are set lookups.
			SessionManager.RunTransacted(session => {
				notExportedTransactionIds.AddRange(
					from tran in Repositories.Transaction.GetNotExported(session, Int32.MaxValue) select tran.Id);
			});

			var processed = 0;

			foreach (var order in expiredOrders)
			{
				processed++;

				// Logs progress once per 1000 orders, e.g. at 1000 and 2000 of 2500.
				if (processed % 1000 == 0)
				{
					Log.Debug(String.Format("Processed {0}/{1}", processed, expiredOrders.Count));
				}

				try
				{
					var transactionsAreDeleted = false;
					SessionManager.RunTransacted(session =>
					{
						var transactions = Repositories.Transaction.GetAllByOrderId(session, order.Id);

						var notExportedTransactions =
							transactions.Where(t => notExportedTransactionIds.Contains(t.Id)).ToList();
						if (notExportedTransactions.Any())
						{
							Log.Debug(String.Format("Not all transactions are exported for order with Id = {0}", order.Id));
							// Leaves transactionsAreDeleted false, so this order is kept and
							// counted as failed.
							return;
						}
						//Транзакции отмены должны удаляться раньше исходных, иначе удалить исходные не получится из-за constraint
						foreach (var transaction in transactions.OrderByDescending(t => t is ICancelTransaction))
						{
							Repositories.Transaction.Remove(session, transaction);
						}
						transactionsAreDeleted = true;
					});

					if (transactionsAreDeleted)
					{
						Repositories.Order.Remove(order);
						succeededCount++;
					}
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Cannot clear old transactions for order with Id = {0}", order.Id), ex);
				}
			}

			// The failed count also includes orders skipped because of unexported transactions,
			// not only ones that threw.
			Log.Info(String.Format("{0}Result: Total:{1}|Success:{2}|Failed:{3}", nameof(CleanupSentDataJob), expiredOrders.Count,
				succeededCount, expiredOrders.Count - succeededCount));
		}
	}
}
