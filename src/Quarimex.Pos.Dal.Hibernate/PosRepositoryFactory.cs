/*
 * Stores POS orders in a LiteDB file inside the program's app-data folder instead of going through
 * an NHibernate session. The factory builds the repository lazily on the first GetOrderRepository
 * call, and only then is the folder created and the database opened. The repository keeps its data
 * and log streams open for its whole lifetime. BackupAndDeleteDataBase closes everything and moves
 * the data file aside; calling Initialize afterwards opens fresh empty files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using jalneLio.Common;
using jalneLio.Common.Logging;
using jalneLio.Common.Exceptions;
using LiteDB;
using midaRex.Pos.Common.Config;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.Dal;
using Quarimex.Pos.Host.Properties;

namespace Quarimex.Pos.Dal.Hibernate
{
	public class PosRepositoryFactory : IPosRepositoryFactory
	{
		/// <summary>
		/// Lazy's default thread-safe mode guarantees one repository, and so one pair of open file
		/// streams, even when the first calls race.
		/// </summary>
		private readonly Lazy<IOrderRepository> orderRepository;

		// a relative folder is taken from the program's app-data folder
		public PosRepositoryFactory(string ordersLiteDbFolderName)
		{
			// Path.Combine returns the second argument when it is rooted, so an absolute folder
			// name replaces the app-data path.
			var folder = Path.Combine(PosLocalDataHelper.EnsureAppDataPath(), ordersLiteDbFolderName);
			orderRepository = new Lazy<IOrderRepository>(() => new LiteDbOrderRepository(folder));
		}

		public IOrderRepository GetOrderRepository() => orderRepository.Value;
	}

	public sealed class LiteDbOrderRepository : IOrderRepository
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(LiteDbOrderRepository));

		private readonly string dataFile;
		private readonly string logFile;
		private FileStream dataStream;
		private FileStream logStream;
		private LiteDatabase database;
		private ILiteCollection<PosOrder> orders;

		public LiteDbOrderRepository(string folder)
		{
			Directory.CreateDirectory(folder);
			dataFile = Path.Combine(folder, "orders.db");
			logFile = Path.Combine(folder, "orders-log.db");
			Initialize();
		}

		public void Initialize()
		{
			// over the program's own streams: LiteDB's file mode fails its checkpoints under Mono
			dataStream = new FileStream(dataFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			logStream = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			// The null argument is LiteDB's password parameter, so the database is opened without
			// one. Both streams stay owned by this class and are disposed only in
			// BackupAndDeleteDataBase.
			database = new LiteDatabase(dataStream, null, logStream);
			orders = database.GetCollection<PosOrder>("orders");
			// These two indexes serve TryGetLastByNumber and IsCouponUsedExceptOfSpecificOrder.
			orders.EnsureIndex(o => o.Number);
			orders.EnsureIndex(o => o.CouponId);
			Log.Info("Orders database opened: " + dataFile);
		}

		public void BackupAndDeleteDataBase()
		{
			// The database is disposed before its streams so that it can finish writing through
			// them. Until Initialize runs again, every other method works on disposed objects.
			database.Dispose();
			dataStream.Dispose();
			logStream.Dispose();
			var backupFolder = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(dataFile), "Backup")).FullName;
			// The name carries the local time to the second in year-month-day_hour-minute-second
			// form. A second backup within the same second makes File.Move throw because the
			// target exists.
			var backupFile = Path.Combine(backupFolder, $"orders_{DateTime.Now:yyyyMMdd_HHmmss}.db");
			File.Move(dataFile, backupFile);
			File.Delete(logFile);
			Log.Info("Orders database moved to " + backupFile);
		}

		public PosOrder TryGetById(Guid id) => orders.FindById(id);

		public PosOrder GetById(Guid id) =>
			TryGetById(id) ?? throw new BusinessProcessException($"Order with id {id} not found", Resources.OrderNotFound);

		public PosOrder Add(PosOrder order)
		{
			orders.Insert(order);
			return order;
		}

		/// <summary>
		/// Upsert inserts an order whose id is not stored yet, so Update also works for new orders.
		/// </summary>
		public void Update(PosOrder order) => orders.Upsert(order);

		public void Remove(PosOrder order) => orders.Delete(order.Id);

		/// <summary>
		/// Several orders can share a number. The one with the latest OpenTime wins, and the result
		/// is null when none matches.
		/// </summary>
		public PosOrder TryGetLastByNumber(string number) => orders.Find(o => o.Number == number).OrderByDescending(o => o.OpenTime).FirstOrDefault();

		public bool IsCouponUsedExceptOfSpecificOrder(Guid couponId, Guid orderId) => orders.Exists(o => o.CouponId == couponId && o.Id != orderId);

		public IList<PosOrder> GetExpiredOrders(TimeSpan expirationPeriod)
		{
			// For a period of two days, this returns every order opened more than two days before
			// SystemTime.Now.
			var openedBefore = SystemTime.Now - expirationPeriod;
			return orders.Find(o => o.OpenTime < openedBefore).ToList();
		}
	}
}
