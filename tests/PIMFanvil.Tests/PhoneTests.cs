/*
 * These tests send commands from the library to the phone process on port 80 and check what the
 * phone prints, read in order through PhoneSays. After each command's last expected line the test
 * waits CommandDone milliseconds, so the command's remaining requests don't spill into the next
 * test's output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PIMFanvil.Tests
{
    [Collection("Phone")]
    public class PhoneTests
    {
        /// <summary>
        /// Milliseconds to wait after the phone's last expected line.
        /// </summary>
        const int CommandDone = 700;
        readonly PhoneFixture phone;
        readonly PIMFanvil fanvil;

        public PhoneTests(PhoneFixture fixture)
        {
            phone = fixture;
            fanvil = fixture.Fanvil;
        }

        [Fact]
        public void SetupPointsNineActionUrlsAtTheHost()
        {
            Assert.True(fanvil.Setup("127.0.0.1"));

            phone.PhoneSays("login of admin accepted");
            // The credentials 30:38 and port 3039 in the stored URL are what
            // PhoneFixture.ActionUrl uses to reach the listener. The $call_id and $remote
            // placeholders correspond to the id and user parameters that EventTests sends.
            Assert.Equal("  AURL_IncomingCall_RW = http://30:38@127.0.0.1:3039/?OP=IN_CALL&id=$call_id&user=$remote",
                phone.PhoneSays("AURL_IncomingCall_RW"));
            // Because PhoneSays skips lines, IncomingCall, CallTerminated and BusyToIdle must be
            // printed in this order.
            phone.PhoneSays("AURL_CallTerminated_RW");
            phone.PhoneSays("AURL_BusyToIdle_RW = http://30:38@127.0.0.1:3039/?OP=BUSYTOIDLE", CommandDone);
        }

        [Fact]
        public async Task GetPhoneNumberRaisesSelfNumber()
        {
            var number = new TaskCompletionSource<string>();
            fanvil.SelfNumber += (s, n) => number.TrySetResult(n);
            var errors = new List<string>();
            fanvil.CallError += (s, e) => errors.Add(e);

            Assert.True(fanvil.GetPhoneNumber());

            // 1001 is the phone's default number. It is returned by the phone in the
            // SIP_PhoneNum_R field of the page that follows the login.
            Assert.Equal("1001", await number.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Empty(errors);
            // This matches the login POST. The earlier nonce GET line is consumed and dropped
            // along the way.
            phone.PhoneSays("POST /", CommandDone);
        }

        [Fact]
        public async Task CallCommandsReachThePhoneAsKeysWhileTheCallStateAllows()
        {
            // Dialling 123 reaches the phone as a single key parameter.
            Assert.True(fanvil.Dial("123"));
            phone.PhoneSays("key SPEAKER;123;ENTER", CommandDone);

            await PhoneFixture.ActionUrl("OP=IN_CALL&id=5&user=sip:1005@127.0.0.1");
            // Dial is refused while a call is incoming. Accept works only on an incoming call.
            // Hangup works only while a call is in progress.
            Assert.False(fanvil.Dial("124"));
            Assert.True(fanvil.Accept());
            phone.PhoneSays("key OK", CommandDone);
            await PhoneFixture.ActionUrl("OP=EST_CALL&id=5");
            Assert.False(fanvil.Accept());
            Assert.True(fanvil.Hangup());
            phone.PhoneSays("key RELEASE", CommandDone);
            await PhoneFixture.ActionUrl("OP=TERM_CALL&id=5");
            Assert.False(fanvil.Hangup());

            // Mute and VolUp are accepted here even though no call is in progress.
            Assert.True(fanvil.Mute());
            phone.PhoneSays("key MUTE", CommandDone);
            Assert.True(fanvil.VolUp());
            phone.PhoneSays("key VOLUME_UP", CommandDone);
        }

        [Fact]
        public async Task WrongPasswordIsRefusedByThePhone()
        {
            string config = Path.GetTempFileName();
            // This relies on the shipped configuration holding the text <Password>admin<.
            File.WriteAllText(config, File.ReadAllText(PhoneFixture.ConfigFile).Replace("<Password>admin<", "<Password>wrong<"));
            var refused = new TaskCompletionSource<string>();
            // Filtering on "40" catches both the 403 from the login and the 401 from the key
            // request.
            fanvil.CallError += (s, e) => { if (e.Contains("40")) refused.TrySetResult(e); };
            string number = null;
            fanvil.SelfNumber += (s, n) => number = n;
            try
            {
                Assert.True(fanvil.SetConfig(config));
                fanvil.GetPhoneNumber();
                // The login hash is built from the wrong password, so the phone refuses it with
                // 403 and SelfNumber is never raised.
                Assert.Contains("403", await refused.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.Null(number);

                refused = new TaskCompletionSource<string>();
                fanvil.Dial("123");
                // Key commands use Basic credentials, which the phone rejects with 401.
                Assert.Contains("401", await refused.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // The shipped configuration is reloaded so that later tests log in with the right
                // password.
                fanvil.SetConfig(PhoneFixture.ConfigFile);
            }
        }
    }
}
