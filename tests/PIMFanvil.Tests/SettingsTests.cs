/*
 * These tests check how the library reads and writes its XML settings files in the shared Settings
 * folder. Any test that moves or changes a file puts it back in a finally block, so the other
 * tests still find the shipped settings.
 */
using System.IO;
using Xunit;

namespace PIMFanvil.Tests
{
    [Collection("Phone")]
    public class SettingsTests
    {
        readonly PIMFanvil fanvil;

        public SettingsTests(PhoneFixture fixture)
        {
            fanvil = fixture.Fanvil;
        }

        [Fact]
        public void LoadsShippedPhonebook()
        {
            PhonebookItem[] items = fanvil.GetPhonebook();

            // The shipped phonebook is expected to hold three entries, the first being Reception.
            Assert.Equal(3, items.Length);
            Assert.Equal("Reception", items[0].Recipient);
            Assert.Equal("+74951234567", items[0].Number);

            File.Move(PhoneFixture.PhonebookFile, PhoneFixture.PhonebookFile + ".away");
            try
            {
                // Assert.Empty would fail on null, so the test requires an empty array when the
                // phonebook file is missing.
                Assert.Empty(new PIMFanvil().GetPhonebook());
            }
            finally
            {
                File.Move(PhoneFixture.PhonebookFile + ".away", PhoneFixture.PhonebookFile);
            }
        }

        [Fact]
        public void SetConfigTakesReadableFileAndRefusesMissingOrBrokenOne()
        {
            string error = null;
            // This handler stays attached to the shared instance after the test ends.
            fanvil.CallError += (s, e) => error = e;
            string broken = Path.GetTempFileName();
            File.WriteAllText(broken, "<Configuration><Host>");

            // A missing file and a truncated XML file are both expected to give false, along with
            // the same CallError text.
            Assert.False(fanvil.SetConfig(Path.Combine(Path.GetTempPath(), "missing.xml")));
            Assert.Equal("Invalid config file.", error);
            error = null;
            Assert.False(fanvil.SetConfig(broken));
            Assert.Equal("Invalid config file.", error);
            error = null;
            // Reloading the shipped file leaves the shared instance with a valid configuration for
            // the other tests.
            Assert.True(fanvil.SetConfig(PhoneFixture.ConfigFile));
            Assert.Null(error);
        }

        [Fact]
        public void SerializedSettingsAreReadBack()
        {
            byte[] shippedConfig = File.ReadAllBytes(PhoneFixture.ConfigFile);
            byte[] shippedPhonebook = File.ReadAllBytes(PhoneFixture.PhonebookFile);
            try
            {
                // Deserialize and Serialize take no path. The finally block restores
                // PhoneFixture's two files, so the test assumes those are the files these methods
                // use.
                Configuration config = new Configuration().Deserialize();
                config.Port = 8080;
                config.Serialize();
                Phonebook phonebook = new Phonebook().Deserialize();
                phonebook.PhonebookItems[0].Number = "+10000000000";
                phonebook.Serialize();

                Assert.Equal(8080, new Configuration().Deserialize().Port);
                // User still being admin shows that Serialize writes back the whole object, not
                // just the changed Port.
                Assert.Equal("admin", new Configuration().Deserialize().User);
                Assert.Equal("+10000000000", new Phonebook().Deserialize().PhonebookItems[0].Number);
            }
            finally
            {
                // The exact shipped bytes are written back, undoing any reformatting done by
                // Serialize.
                File.WriteAllBytes(PhoneFixture.ConfigFile, shippedConfig);
                File.WriteAllBytes(PhoneFixture.PhonebookFile, shippedPhonebook);
            }
        }
    }
}
