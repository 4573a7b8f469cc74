// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): what the host gives the engine to read its data.
using System;
using System.Collections.Generic;
using LoyaltyProgramEngine.Context.Counter;

namespace LoyaltyProgramEngine.Context.OperatorInterfaces
{
	public interface IWalletOperator
	{
		WalletInfo GetWalletInfo(Guid walletId);
		IList<WalletInfo> GetWallets();
		void AddGuestToProgram(Guid walletId, Guid guestId);
		IPaymentBalanceInfo GetBalanceSource(Guid walletId, Guid? guestId, Guid? certificateId);
		IList<IPaymentBalanceInfo> GetUserWallets(Guid guestId, bool includeInactive);
	}

	public interface ITransactionsOperator
	{
		decimal GetNotSentCloseOrderTransactionsSum(Guid guestId, CounterPeriod counterPeriod);
		int GetNotSentCloseOrderTransactionsCount(Guid guestId, CounterPeriod counterPeriod);
		DateTimeOffset? GetNotSentLastOrderDate(Guid guestId);
		DateTimeOffset? GetNotSentFirstOrderDate(Guid guestId);
		bool IsOrderClosed(Guid orderId);
		int GetNotSentRefillWalletFromOrderTransactionsCount(Guid userWalletId);
		decimal GetPayFromWalletTransactionsSumOrCount(Guid orderId, ProgramType? programType, Guid? walletId);
	}

	public interface ICounterOperator<in TCounterId, out TValue>
	{
		TValue GetCounterValue(Guid parentEntityId, TCounterId counterId, CounterPeriod period);
	}

	public interface IMagnetCardOperator
	{
		IList<MagnetCard> GetMagnetCards(Guid guestId);
	}
}
