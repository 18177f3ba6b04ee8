/*
 * Pins down two rules that need no live service: how DealerManagementException fills ApiResponse,
 * and which client calls fail on their own input. The status comes from the first source present:
 * a status in the service's reply, then the HTTP status with the raw body, then the transport
 * error, then a fixed text. Without a RestResponse, no ApiResponse is kept at all.
 */
using Int.BELTALIA.SiteManagement.Client;
using Int.BELTALIA.SiteManagement.Client.models;
using RestSharp;
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Int.BELTALIA.SiteManagement.Client.Tests
{
    public class DealerManagementExceptionStatusTests
    {
        [Fact]
        public void ServiceStatusWinsOverHttpStatus()
        {
            var response = new RestResponse { StatusCode = HttpStatusCode.BadRequest, Content = "body" };
            var data = new BasicResponse { status_code = HttpStatusCode.NotFound, status_text = "unknown dealer" };

            var e = new DealerManagementException("join failed", response, data);

            Assert.Same(response, e.RestResponse);
            Assert.Equal(HttpStatusCode.NotFound, e.ApiResponse.status_code);
            Assert.Equal("unknown dealer", e.ApiResponse.status_text);
            // The exception's message goes into ApiResponse.data, while status_text comes from the
            // service reply.
            Assert.Equal("join failed", e.ApiResponse.data);
        }

        [Fact]
        public void HttpStatusAndBodyComeNext()
        {
            var response = new RestResponse { StatusCode = HttpStatusCode.BadGateway, Content = "<html>bad gateway</html>" };

            // An empty BasicResponse carries no status, so the HTTP status and the raw body take
            // over.
            var e = new DealerManagementException("update failed", response, new BasicResponse());

            Assert.Equal(HttpStatusCode.BadGateway, e.ApiResponse.status_code);
            Assert.Equal("<html>bad gateway</html>", e.ApiResponse.status_text);
        }

        [Fact]
        public void WithoutAnyStatusTheTransportErrorOrUnexpectedError()
        {
            var refused = new RestResponse { ErrorException = new WebException("connection refused"), ErrorMessage = "connection refused" };
            var e = new DealerManagementException("create failed", refused, null);
            Assert.Equal("connection refused", e.ApiResponse.status_text);
            // The transport exception is also kept as InnerException.
            Assert.Same(refused.ErrorException, e.InnerException);

            e = new DealerManagementException("create failed", new RestResponse(), null);
            Assert.Equal("unexpected error", e.ApiResponse.status_text);
        }

        [Fact]
        public void WithoutResponseNothingIsKept()
        {
            var e = new DealerManagementException("finalize failed", null, null);

            // Program.cs reads ApiResponse through ?. to cover this case.
            Assert.Null(e.ApiResponse);
            Assert.Null(e.RestResponse);
        }
    }

    public class ChecksBeforeRequestTests
    {
        // nothing listens here: each check must fail before a request is sent
        private const string Unreachable = "http://127.0.0.1:9/";

        [Fact]
        public async Task SoftwareUpdatesNeedAMarket()
        {
            var client = new SiteManagementClient(Unreachable, string.Empty);

            // A version without a market is refused with SiteManagementException.
            await Assert.ThrowsAsync<SiteManagementException>(() => client.GetAvailableSoftwareUpdates(new ApplicationMarketInfo { version = "1.0" }));
        }

        [Fact]
        public async Task DealerCallsNeedDealerInstallationInfo()
        {
            // This client is built without a DealerInstallationIdModel and is expected to throw
            // DealerManagementException from both dealer calls.
            var client = new SiteManagementClient(Unreachable, "token");

            await Assert.ThrowsAsync<DealerManagementException>(() => client.GetDealerInstallationInfoAsync());
            await Assert.ThrowsAsync<DealerManagementException>(() => client.UpdateOrCreateNewDealerInstallation(new DealerCreateModel()));
        }
    }
}
