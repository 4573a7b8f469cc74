/*
 * Implements the loyalty engine's wallet interface over the POS database, reading wallets, a
 * guest's wallets and payment balances through repositories on one session. Each wallet is
 * converted to a WalletInfo that carries its id, program name, engine program type and active
 * flag. GetBalanceSource chooses the balance source by program type: a guest wallet for
 * non-certificate programs, or a certificate for certificate programs. AddGuestToProgram creates
 * or restores a guest wallet only for active combined programs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalneLio.Common.Domain.BO.DB;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Context.OperatorInterfaces;
using NHibernate;
using Quarimex.Pos.Converters.Settings;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Certificate;
using Quarimex.Pos.Domain.Dal;
using ProgramType = Quarimex.Pos.Domain.BO.ProgramType;

namespace Quarimex.Pos.Host
{

	public class QuarimexPosWalletOperator : IWalletOperator
	{
		private readonly ISession session;

		public QuarimexPosWalletOperator(ISession session)
		{
			this.session = session;
		}

		public WalletInfo GetWalletInfo(Guid walletId)
		{
			var wallet = Repositories.Wallet.GetById(session, walletId);
			return Convert(wallet);
		}

		public IList<WalletInfo> GetWallets()
		{
			return Repositories.Wallet.GetAll(session).Select(Convert).ToList();
		}

		public void AddGuestToProgram(Guid walletId, Guid guestId)
		{
			var guest = Repositories.Guest.GetById(session, guestId);
			var wallet = Repositories.Wallet.GetById(session, walletId);

			// For inactive wallets or other program types the call does nothing.
			if (CanCreateUserWallet(wallet))
			{
				// Восстановление временно удаленного в рамках агрегата UserWallet-а - транзакции.
				Repositories.UserWallet.GetOrCreateOrRestore(session, guest, wallet);
			}
		}

		public IPaymentBalanceInfo GetBalanceSource(Guid walletId, Guid? guestId, Guid? certificateId)
		{
			// At least one of guestId and certificateId is required.
			if (!guestId.HasValue && !certificateId.HasValue)
				throw new ArgumentException("GuestId and certificateId can't both be null.");

			var wallet = Repositories.Wallet.GetById(session, walletId);
			// When both ids are given, the guest wallet is used for any non-certificate program.
			if (guestId.HasValue && wallet.Program.ProgramType != ProgramType.Certificate)
			{
			    var guest = Repositories.Guest.GetById(session, guestId.Value);
                var userWallet = Repositories.UserWallet.GetNotDeleted(session, guest, walletId);
				// Инициализация баланса из базы
				if (userWallet == null)
					return null;

				var balance = Repositories.UserWallet.GetAccurateBalance(session, userWallet);
				return new UserWalletInfo(userWallet.Id, Convert(wallet), balance);
			}
			if (certificateId.HasValue && wallet.Program.ProgramType == ProgramType.Certificate)
			{
                var certificate = Repositories.Certificate.TryGetUsableById(session, certificateId.Value);
				if (certificate == null)
					return null;

				// Transactions not yet sent are added to the stored balance.
				var notSentTransactionsSum = Repositories.Transaction.GetNotSentCertificateTransactionsSum(session, certificate);
				// A nominal certificate with any unsent transactions is treated as unavailable.
				if (certificate.CertificateType == CertificateType.Nominal && notSentTransactionsSum != 0)
					return null;

				// For example, a balance of 500 with unsent transactions summing to -200 gives
				// 300.
				var balance = certificate.Balance + notSentTransactionsSum;
				return new CertificateInfo(certificate.Id, Convert(wallet), balance);
			}
			// Mismatched input also returns null, for example a certificate id alone for a
			// non-certificate program.
			return null;
		}

		public IList<IPaymentBalanceInfo> GetUserWallets(Guid guestId, bool includeInactive)
		{
			var guest = Repositories.Guest.GetById(session, guestId);

			var wallets = Repositories.UserWallet.GetGuestWalletsBalance(session, guest);

			var walletInfoList = new List<IPaymentBalanceInfo>();

			// Wallets of inactive programs are skipped unless includeInactive is true.
			foreach (var userWallet in wallets.Where(w => includeInactive || w.Wallet.IsActive))
			{
				walletInfoList.Add(new UserWalletInfo(userWallet.UserWalletId, Convert(userWallet.Wallet), userWallet.Balance));
			}

			return walletInfoList;
		}

		private static bool CanCreateUserWallet(global::Quarimex.Pos.Domain.BO.Wallet wallet)
		{
			var programType = wallet.Program.ProgramType;
			if (wallet.IsActive && programType == ProgramType.Combined)
			{
				return true;
			}
			return false;
		}

		private static WalletInfo Convert(global::Quarimex.Pos.Domain.BO.Wallet wallet)
		{
            return new WalletInfo(wallet.Id, wallet.Program.Name, ProgramTypeConverter.ToEngine(wallet.Program.ProgramType), wallet.IsActive);

		}
	}
}
