// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): what the host gives the engine to read its data.
using System;

namespace LoyaltyProgramEngine.Context.OperatorInterfaces
{
	public interface IWalletOperator
	{
		WalletInfo GetWalletInfo(Guid walletId);
		IPaymentBalanceInfo GetBalanceSource(Guid walletId, Guid? guestId, Guid? certificateId);
	}

	public interface ITransactionsOperator
	{
	}

	public interface ICounterOperator<in TCounterId, out TValue>
	{
	}

	public interface IMagnetCardOperator
	{
	}
}
