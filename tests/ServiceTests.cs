/*
 * Checks that a route the program doesn't know answers 404 with a JSON body whose HttpStatusCode
 * field also holds 404.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace Quarimex.Pos.Tests
{
	[Collection("program")]
	public class ServiceTests
	{
		private readonly ProgramFixture program;

		public ServiceTests(ProgramFixture program)
		{
			this.program = program;
		}

		[Fact]
		public void UnknownRouteGivesNotFoundJson()
		{
			var reply = program.Call(HttpMethod.Get, "api/v1/nothing");

			Assert.Equal(HttpStatusCode.NotFound, reply.Status);
			Assert.Equal(404, reply.Json.Value<int>("HttpStatusCode"));
		}
	}
}
