using jalneLio.Common;
using jalneLio.Common.DBManagement;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using NHibernate;

namespace Quarimex.Pos.Host.Jobs
{
	/// <summary>
	/// Выполняет дефрагментацию индексов
	/// </summary>
	internal sealed class IndexDefragmentationJob : BaseJob
	{
		/// <summary>
		/// Set by QuarimexPosJobFactory after the job is created. If another factory builds this
		/// job, ExecuteInternal dereferences null.
		/// </summary>
		internal IIndexDefragmentationWorker IndexDefragmentationWorker { private get; set; }

		/// <summary>
		/// Выполнить задание.
		/// </summary>
		/// <param name="context">Контекст задачи.</param>
		/// <param name="exceptionHandler">Обработчик исключений задачи.</param>
		protected override void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler)
		{
			IndexDefragmentationWorker.Run(SessionManager);	
		}
	}
}
