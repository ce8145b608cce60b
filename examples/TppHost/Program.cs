/*
 * Example host: does the integration host's part and no more. It builds TppSystmOneAdapter from the
 * connection string given first on the command line, calls the job named next with the values that
 * follow, and prints what the job returns or the error.
 *
 *   dotnet run --project examples/TppHost -- "Key=test;Address=127.0.0.1;Port=40700;FhirVersion=STU3" record 9000000009
 */
using System;
using System.IO;

using TppAdapter;

namespace TppHost
{
    public static class Program
    {
        /// <summary>
        /// Main takes the connection string, then the job name, then that job's values. It returns
        /// 2 when fewer than two arguments are given, 1 when building the adapter or running the
        /// job throws, and 0 once the job's result is printed.
        /// </summary>
        public static int Main(string[] args)
        {
            // A connection string and a job name are the least any call needs. Each job reads its
            // values by index, so a job given too few values throws IndexOutOfRangeException,
            // which the catch below reports with exit code 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TppHost <connection string> <job> [values...]");
                Console.Error.WriteLine("jobs: metadata, session, find-nhs <nhs>, find-name <surname> <forenames>, demographics <id>,");
                Console.Error.WriteLine("      record <id>, attachment <binary id>, add <id> <json file> [operation], organisation <id>,");
                Console.Error.WriteLine("      user <id>, location <id>, valueset <id>, schedule <date>, slots <availability id> <date>,");
                Console.Error.WriteLine("      appointments <availability id> <date>, book <json file> (a cancelled appointment cancels)");
                return 2;
            }
            try
            {
                var adapter = new TppSystmOneAdapter(args[0]);
                // With exactly two arguments, args[2..] is an empty array rather than an error, so
                // the slice itself never throws.
                Console.WriteLine(Run(adapter, args[1], args[2..]));
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception's type name and message are printed, not the stack trace.
                // Failures while building the adapter, running the job or reading a file all end
                // here.
                Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Matches the job name case-sensitively and makes one adapter call for it. Values beyond
        /// the ones a job reads are ignored.
        /// </summary>
        private static string Run(TppSystmOneAdapter adapter, string job, string[] values)
        {
            switch (job)
            {
                case "metadata": return adapter.Metadata;
                case "session": return adapter.CurrentSession;
                case "find-nhs": return adapter.FindPatientByIdentifier(values[0]);
                // A missing forename is passed as an empty string, not null.
                case "find-name": return adapter.FindPatientByName(values[0], values.Length > 1 ? values[1] : "");
                case "demographics": return adapter.GetPatientDemographics(values[0]);
                case "record": return adapter.GetPatientRecord(values[0]);
                case "attachment": return adapter.GetAttachment(values[0]);
                case "add":
                    // The second value is a file path, and the file's text is sent as the data. A
                    // missing third value leaves the operation null. The call returns nothing, so
                    // the fixed text "added" is printed.
                    adapter.AddToPatientRecord(values[0], File.ReadAllText(values[1]), values.Length > 2 ? values[2] : null);
                    return "added";
                case "organisation": return adapter.GetOrganisation(values[0]);
                case "user": return adapter.GetUser(values[0]);
                case "location": return adapter.GetLocation(values[0]);
                case "valueset": return adapter.GetValueSet(values[0]);
                case "schedule": return adapter.GetSchedule(values[0]);
                case "slots": return adapter.GetSlot(values[0], values[1]);
                case "appointments": return adapter.GetAppointment(values[0], values[1]);
                case "book":
                    // An empty header collection is passed. A null result prints as "done".
                    return adapter.PostAppointment(File.ReadAllText(values[0]), new System.Collections.Specialized.NameValueCollection()) ?? "done";
                // An unknown job throws ArgumentException, which Main reports with exit code 1.
                default: throw new ArgumentException($"Unknown job {job}");
            }
        }
    }
}
