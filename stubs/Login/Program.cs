// Stand-in for the team's login program (a sign-in service, kept plain): it serves the named pipe
// "esmis3Login". On "login" it leaves its user's record (from login.json beside it) in the
// plug-in's UserData.db and answers "true"; started with --refuse it answers "false". It closes
// its end after each answer.
// Usage: mono LoginStub.exe <plug-in folder> [--refuse] [--once]
using LiteDB;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace LoginStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args[0];
            bool refuse = args.Contains("--refuse");
            bool once = args.Contains("--once");
            BsonDocument user = JsonSerializer.Deserialize(
                File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "login.json"))).AsDocument;
            do
            {
                using (var server = new NamedPipeServerStream("esmis3Login", PipeDirection.InOut, 1))
                {
                    server.WaitForConnection();
                    byte[] buffer = new byte[0x1000];
                    string question = Encoding.UTF8.GetString(buffer, 0, server.Read(buffer, 0, buffer.Length));
                    string answer = "false";
                    if (question == "login" && !refuse)
                    {
                        using (var db = new LiteDatabase(Path.Combine(folder, "UserData.db")))
                        {
                            var col = db.GetCollection("LoginUser");
                            col.DeleteAll();
                            col.Insert(user);
                        }
                        answer = "true";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    server.Write(bytes, 0, bytes.Length);
                    server.Flush();
                    Console.WriteLine(question + " -> " + answer);
                }
            }
            while (!once);
        }
    }
}
