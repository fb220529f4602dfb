// A host program's part: creates PIMFanvil, prints its events and phonebook, and runs one command a line
// from standard input: setup [ip], number, dial NUMBER, hangup, accept, mute, unmute, volup, voldown,
// config FILE, state.
using System;

// Events are printed as the library raises them, so their lines can appear between command
// results, while the main loop blocks reading one command per line. Each command's return value is
// printed after its name. The loop keeps going until standard input ends.
var phone = new PIMFanvil.PIMFanvil();
phone.IncomingCall += (s, n) => Console.WriteLine($"event IncomingCall {n}");
phone.OutcomingCall += (s, n) => Console.WriteLine($"event OutcomingCall {n}");
phone.CallEstablished += (s, n) => Console.WriteLine($"event CallEstablished {n}");
phone.TerminateCall += (s, n) => Console.WriteLine($"event TerminateCall {n}");
phone.SelfNumber += (s, n) => Console.WriteLine($"event SelfNumber {n}");
phone.MuteEvent += () => Console.WriteLine("event MuteEvent");
phone.UnmuteEvent += () => Console.WriteLine("event UnmuteEvent");
phone.CallError += (s, e) => Console.WriteLine($"event CallError {e}");
phone.LogMessage += (s, m) => Console.WriteLine($"event LogMessage {m}");

// The phonebook is printed once at start, before any command is read.
foreach (var item in phone.GetPhonebook())
    Console.WriteLine($"phonebook {item.Recipient}: {item.Number}");

string line;
// ReadLine gives null only when input ends, for example at the end of a piped file, which ends the
// program.
while ((line = Console.ReadLine()) != null)
{
    // A count of 2 keeps everything after the first word as one argument, so "config C:\My
    // Files\a.xml" gives "config" and "C:\My Files\a.xml".
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // A command given alone, such as "setup", passes null as its argument.
    string arg = words.Length > 1 ? words[1] : null;
    // Matching is exact and case-sensitive, so "Dial 123" falls through to the unknown-command
    // branch.
    switch (words[0])
    {
        case "setup": Console.WriteLine($"Setup: {phone.Setup(arg)}"); break;
        case "number": Console.WriteLine($"GetPhoneNumber: {phone.GetPhoneNumber()}"); break;
        case "dial": Console.WriteLine($"Dial: {phone.Dial(arg)}"); break;
        case "hangup": Console.WriteLine($"Hangup: {phone.Hangup()}"); break;
        case "accept": Console.WriteLine($"Accept: {phone.Accept()}"); break;
        case "mute": Console.WriteLine($"Mute: {phone.Mute()}"); break;
        case "unmute": Console.WriteLine($"Unmute: {phone.Unmute()}"); break;
        case "volup": Console.WriteLine($"VolUp: {phone.VolUp()}"); break;
        case "voldown": Console.WriteLine($"VolDown: {phone.VolDown()}"); break;
        case "config": Console.WriteLine($"SetConfig: {phone.SetConfig(arg)}"); break;
        case "state":
            Console.WriteLine($"IsCalling: {phone.IsCalling()}, IsIncomingCall: {phone.IsIncomingCall()}, " +
                $"IsCallEstablished: {phone.IsCallEstablished()}, GetCurrentCallNumber: {phone.GetCurrentCallNumber()}");
            break;
        default: Console.WriteLine($"unknown command: {words[0]}"); break;
    }
}
