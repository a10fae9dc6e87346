/*
 * Command-line driver for the library. "send" fills a MailSender from positional arguments, turns
 * on DKIM only when four more arguments follow, and sends. "log" opens a log through MailLogger
 * and prints one line per entry. Any other argument shape prints usage and returns 1.
 */
using System;
using Evneno.Email;

// send HOST PORT FROM TO SUBJECT BODY [PFX PASSWORD DOMAIN SELECTOR]
// log PATH
class Program
{
    static int Main(string[] args)
    {
        if (args.Length >= 7 && args[0] == "send")
        {
            var sender = new MailSender();
            sender.Host = args[1];
            // int.Parse throws on a non-numeric port, and nothing here catches it.
            sender.Port = int.Parse(args[2]);
            sender.From = args[3];
            sender.AddAddress(args[4]);
            sender.Subject = args[5];
            sender.Body = args[6];
            if (args.Length >= 11)
            {
                sender.EnableDkim(args[7], args[8], args[9], args[10], 0);
            }
            sender.Send();
            Console.WriteLine("Sent.");
            return 0;
        }

        if (args.Length == 2 && args[0] == "log")
        {
            foreach (LogEntry entry in new MailLogger().OpenLog(args[1]))
            {
                // "s" prints the time in sortable form, and -8 left-aligns the status in eight
                // columns.
                Console.WriteLine("{0:s} {1,-8} {2} {3}", entry.Time, entry.Status, entry.FileName, entry.Recipient);
            }
            return 0;
        }

        Console.WriteLine("usage: send HOST PORT FROM TO SUBJECT BODY [PFX PASSWORD DOMAIN SELECTOR]");
        Console.WriteLine("       log PATH");
        return 1;
    }
}
