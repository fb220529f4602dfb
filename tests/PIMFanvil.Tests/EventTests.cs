/*
 * These tests play the phone against the library's Action URL listener through
 * PhoneFixture.ActionUrl, then check the events raised and the state queries. Each event is
 * awaited through a TaskCompletionSource rather than checked at once. Handlers are added to the
 * PIMFanvil shared by the whole collection and are never removed, so they remain subscribed during
 * later tests. TrySetResult makes a later raise of the same event harmless.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PIMFanvil.Tests
{
    [Collection("Phone")]
    public class EventTests
    {
        readonly PIMFanvil fanvil;

        public EventTests(PhoneFixture fixture)
        {
            fanvil = fixture.Fanvil;
        }

        /// <summary>
        /// WaitAsync throws TimeoutException after 5 seconds, so a missing event fails the test
        /// instead of hanging it.
        /// </summary>
        static Task<string> Within(TaskCompletionSource<string> raised) => raised.Task.WaitAsync(TimeSpan.FromSeconds(5));

        [Fact]
        public async Task IncomingCallIsTrackedUntilTerminated()
        {
            var incoming = new TaskCompletionSource<string>();
            var established = new TaskCompletionSource<string>();
            var terminated = new TaskCompletionSource<string>();
            fanvil.IncomingCall += (s, n) => incoming.TrySetResult(n);
            fanvil.CallEstablished += (s, n) => established.TrySetResult(n);
            fanvil.TerminateCall += (s, n) => terminated.TrySetResult(n);

            string answer = await PhoneFixture.ActionUrl("OP=IN_CALL&id=9&user=sip:1005@10.0.0.1");
            Assert.Contains("<Status code=\"0\">OK</Status>", answer);
            Assert.Equal("1005", await Within(incoming));
            Assert.True(fanvil.IsIncomingCall());
            Assert.True(fanvil.IsCalling());
            Assert.Equal("1005", fanvil.GetCurrentCallNumber());

            // EST_CALL carries only the call id, yet 1005 is expected, so the number must come
            // from the earlier IN_CALL. Once established, the call no longer counts as calling.
            await PhoneFixture.ActionUrl("OP=EST_CALL&id=9");
            Assert.Equal("1005", await Within(established));
            Assert.True(fanvil.IsCallEstablished());
            Assert.False(fanvil.IsCalling());

            await PhoneFixture.ActionUrl("OP=TERM_CALL&id=9");
            Assert.Equal("1005", await Within(terminated));
            Assert.False(fanvil.IsCallEstablished());
            // After termination the current number is the empty string, not null.
            Assert.Equal("", fanvil.GetCurrentCallNumber());
        }

        [Fact]
        public async Task OutgoingCallAndMuteRaiseTheirEvents()
        {
            var outgoing = new TaskCompletionSource<string>();
            var muted = new TaskCompletionSource<string>();
            var unmuted = new TaskCompletionSource<string>();
            fanvil.OutcomingCall += (s, n) => outgoing.TrySetResult(n);
            fanvil.MuteEvent += () => muted.TrySetResult("mute");
            fanvil.UnmuteEvent += () => unmuted.TrySetResult("unmute");

            // For user=1002_x the test expects only the part before the underscore, 1002.
            await PhoneFixture.ActionUrl("OP=OUT_CALL&id=3&user=1002_x");
            Assert.Equal("1002", await Within(outgoing));
            Assert.False(fanvil.IsIncomingCall());
            await PhoneFixture.ActionUrl("OP=MUTE&id=3");
            await Within(muted);
            await PhoneFixture.ActionUrl("OP=UNMUTE&id=3");
            await Within(unmuted);
            // The call is ended so that the shared instance is left idle for the next test.
            await PhoneFixture.ActionUrl("OP=TERM_CALL&id=3");
            Assert.False(fanvil.IsCalling());
        }

        [Fact]
        public async Task RequestWithoutOperationOrWithOtherCredentialsRaisesNoEvent()
        {
            bool raised = false;
            fanvil.IncomingCall += (s, n) => raised = true;

            // An OUT_CALL without a user may fail in any way; the test only requires that the
            // request does not succeed.
            await Assert.ThrowsAnyAsync<Exception>(() => PhoneFixture.ActionUrl("OP=OUT_CALL&id=4"));
            // A request with no OP, or with an OP the library does not handle (HOLD), is expected
            // to get a ServiceExceptionReport with code 400.
            string answer = await PhoneFixture.ActionUrl("id=1");
            Assert.Contains("<ServiceExceptionReport", answer);
            Assert.Contains("<ServiceException code=\"400\"", answer);
            Assert.Contains("<ServiceException code=\"400\"", await PhoneFixture.ActionUrl("OP=HOLD&id=1"));
            // 31:38 differs from the 30:38 that Setup writes into the Action URLs, so the listener
            // must answer 401, which GetStringAsync turns into HttpRequestException.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => PhoneFixture.ActionUrl("OP=IN_CALL&id=4&user=sip:1006@h", "31:38"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            Assert.False(raised);
            Assert.False(fanvil.IsCalling());
        }
    }
}
