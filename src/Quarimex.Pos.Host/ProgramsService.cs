/*
 * Stores the POS's own external programs. Save replaces every external program with the ones in
 * the request inside one transaction, building each program's wallets, campaigns, bindings,
 * conditions and actions from the DTOs, and then resets the caches. DeleteAllPrograms removes them
 * all, and GetMaxRevision reports the highest stored revision, or null when none is stored.
 */
using System;
using System.Linq;
using jalneLio.Common;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Logging;
using midaRex.Pos.Common.Services;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Converters;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;

namespace Quarimex.Pos.Host
{
	// Внешние программы (созданные через API кассы) хранятся с кошельками, кампаниями, привязками, условиями и действиями.
	public class ProgramsService : IProgramsService
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(ProgramsService));

		private readonly HibernateSessionManager sessionManager;

		public ProgramsService(HibernateSessionManager sessionManager)
		{
			this.sessionManager = sessionManager;
		}

		public SaveProgramsResponse Save(SaveProgramsRequest request)
		{
			sessionManager.RunTransacted(session =>
			{
				// Запрос несёт все внешние программы ревизии: прежние заменяются.
				Repositories.Program.DeleteAllExternalPrograms(session);
				// With Programs null or empty only the deletion happens, so such a request clears
				// all external programs.
				foreach (var dto in request.Programs ?? Array.Empty<ExternalProgram>())
				{
					var program = new Domain.BO.Program
					{
						Id = dto.Id,
						Name = dto.Name,
						ProgramType = dto.ProgramType.ConvertByName<Domain.BO.ProgramType>(),
						IsActive = dto.IsActive,
						IsSendSms = dto.IsSendSms,
						ServiceFrom = dto.ServiceFrom,
						ServiceTo = dto.ServiceTo,
						ExternalRevision = request.Revision,
						ExternalSavedOn = SystemTime.Now
					};
					Repositories.Program.Add(session, program);

					var wallets = (dto.Wallets ?? Array.Empty<ExternalWallet>())
						.Select(w => new Wallet { Id = w.Id, Name = w.Name, Program = program, IsActive = dto.IsActive }).ToList();
					wallets.ForEach(w => Repositories.Wallet.Add(session, w));

					foreach (var campaign in dto.Campaigns ?? Array.Empty<ExternalCampaign>())
					{
						var bo = new MarketingCampaign
						{
							Id = campaign.Id,
							Name = campaign.Name,
							NameForUser = campaign.NameForUser,
							IsActive = campaign.IsActive,
							PeriodFrom = campaign.PeriodFrom,
							PeriodTo = campaign.PeriodTo,
							Program = program
						};
						foreach (var binding in campaign.Bindings ?? Array.Empty<ExternalCampaignBinding>())
						{
							var bindingBo = new MarketingCampaignBinding
							{
								Id = binding.Id,
								Campaign = bo,
								Section = (Section)Enum.Parse(typeof(Section), binding.Section),
								Priority = binding.Priority
							};
							foreach (var c in binding.Conditions ?? Array.Empty<ExternalCondition>())
								bindingBo.Conditions.Add(new MarketingCampaignCondition { Id = c.Id, Binding = bindingBo, Kind = c.Kind, Settings = c.Settings });
							foreach (var a in binding.Actions ?? Array.Empty<ExternalAction>())
								bindingBo.Actions.Add(new MarketingCampaignAction { Id = a.Id, Binding = bindingBo, Name = a.Name, Kind = a.Kind, Settings = a.Settings });
							bo.Bindings.Add(bindingBo);
						}
						Repositories.MarketingCampaign.Add(session, bo);
						// Each campaign is linked to every wallet of its program with new ids, so
						// 2 wallets and 3 campaigns give 6 link rows.
						wallets.ForEach(w => session.Save(new MarketingCampaignToWalletBinding { Id = Guid.NewGuid(), MarketingCampaignId = bo.Id, WalletId = w.Id }));
					}
				}
			});
			// Runs after the transaction, so the cached wallets and campaigns are read again with
			// the new programs.
			Repositories.ResetCachingRepositories();
			Log.Info($"{request.Programs?.Length ?? 0} external program(s) saved, revision {request.Revision}");
			return new SaveProgramsResponse { Revision = request.Revision };
		}

		public DeleteProgramsResponse DeleteAllPrograms()
		{
			var count = sessionManager.CallTransacted(session => Repositories.Program.DeleteAllExternalPrograms(session));
			// As after Save, the caches would otherwise still hold the deleted wallets and
			// campaigns.
			Repositories.ResetCachingRepositories();
			return new DeleteProgramsResponse { DeletedCount = count };
		}

		public GetProgramsMaxRevisionResponse GetMaxRevision() =>
			new GetProgramsMaxRevisionResponse { Revision = sessionManager.CallTransacted(session => Repositories.Program.GetExternalProgramsMaxRevision(session)) };
	}
}
