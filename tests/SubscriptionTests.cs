/*
 * Runs the built subscription activity as a separate process against a fresh SQLite database for
 * each test and checks what it writes back. The constructor loads the schema and example data into
 * a temporary directory. Small SQL helpers set and read the parameters and statuses of request
 * activity 1. Run starts the program with dotnet, using that directory as its working directory,
 * and returns its standard output.
 */
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using Xunit;

// Each test makes a domain database from db/schema.sql and db/example.sql, changes what it needs,
// and runs the built program with the example's activity id, the way the hub does. The directory
// and the SMTP relay are those that scripts/services starts.
public class SubscriptionTests
{
    /// <summary>
    /// These mirror the stored integer order of RequestActionStatus and ServiceInstanceStatus.
    /// </summary>
    const int Wait = 0, Blocked = 1, Finished = 2, Error = 3, Active = 0, Canceled = 1;
    /// <summary>
    /// Four levels above the test binaries, where db/ and .run/ are read.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Swaps /tests/bin/ for /src/bin/, so the program is taken from the same configuration and
    /// framework folder. The replacement only matches forward-slash paths.
    /// </summary>
    static readonly string Program = Path.Combine(AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "ValneLix.Activities.Subscription.dll");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and
    /// database.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory().FullName;
    readonly SQLiteConnection db;

    public SubscriptionTests()
    {
        db = new SQLiteConnection("Data Source=" + Path.Combine(directory, "domain.db"));
        db.Open();
        Sql(File.ReadAllText(Path.Combine(Root, "db/schema.sql")) + File.ReadAllText(Path.Combine(Root, "db/example.sql")));
    }

    object Sql(string sql, params object[] values)
    {
        using var command = new SQLiteCommand(sql, db);
        for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i]);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Uses the invariant culture, matching how Activity converts its text: 5 becomes "5", and a
    /// DateTime becomes invariant date text.
    /// </summary>
    void Set(string name, object value) =>
        Sql("INSERT OR REPLACE INTO ActivityParameter (RequestActivity_Id, Name, Value) VALUES (1, @p0, @p1)", name, Convert.ToString(value, CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns null when there is no such parameter, which is how a test shows that nothing was
    /// saved.
    /// </summary>
    string Get(string name) => (string)Sql("SELECT Value FROM ActivityParameter WHERE RequestActivity_Id = 1 AND Name = @p0", name);

    /// <summary>
    /// The table name is concatenated because SQL parameters cannot name tables.
    /// </summary>
    int Status(string table, int id) => (int)Sql("SELECT Status FROM " + table + " WHERE Id = @p0", id);

    DateTime WaitUntil() => (DateTime)Sql("SELECT WaitUntil FROM RequestActivity WHERE Id = 1");

    string Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true };
        start.ArgumentList.Add(Program);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reads all output before WaitForExit, so the child process cannot block on a full output
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Allows one minute either way, because the program computes times from its own clock.
    /// </summary>
    static void AssertAbout(DateTime expected, DateTime actual) => Assert.InRange(actual, expected.AddMinutes(-1), expected.AddMinutes(1));

    [Theory]
    [InlineData(5, 25)]
    [InlineData(0, 30)]
    public void StartWaitsUntilTheReminderOrTheEnd(int reminderDays, int wakeUpDays)
    {
        Set("RemindUserDaysBeforeSubscriptionEnd", reminderDays);
        // Sets Canceled and Blocked first, so the asserts show that starting resets the instance
        // to Active and the activity and request to Wait.
        Sql("UPDATE ServiceInstance SET Status = @p0; UPDATE RequestActivity SET Status = @p1; UPDATE ServiceInstance_Request SET Status = @p1", Canceled, Blocked);
        Run("1");
        Assert.Equal(Wait, Status("RequestActivity", 1));
        Assert.Equal(Wait, Status("ServiceInstance_Request", 1));
        Assert.Equal(Active, Status("ServiceInstance", 1));
        // With the end at 30 days and a reminder of 5 days, the wake-up comes at 25 days. With 0
        // reminder days it wakes at the end, after 30 days.
        AssertAbout(DateTime.Now.AddDays(wakeUpDays), WaitUntil());
        Assert.Equal("1", Get("State"));
        AssertAbout(DateTime.Now.AddDays(30), DateTime.Parse(Get("SubscriptionEndDate"), CultureInfo.InvariantCulture));
    }

    [Fact]
    public void NoEndDateNorDaysIsAnError()
    {
        // Zero days with no stored end date gives the program nothing to compute an end from.
        Set("SubscriptionDays", 0);
        Run("1");
        Assert.Equal(Error, Status("RequestActivity", 1));
    }

    [Theory]
    [InlineData(false, Finished)]
    [InlineData(true, Wait)]
    public void StartReplacesEarlierSubscriptionsOfAServiceThatIsNotInstanciated(bool instanciate, int earlierStatus)
    {
        Sql("UPDATE Service SET Instanciate = @p0", instanciate);
        // Adds an earlier instance 2 of service 1 for user 1; @p2 fills both columns.
        Sql("INSERT INTO ServiceInstance (Id, Status, Service_Id, User_Id) VALUES (@p0, @p1, @p2, @p2)", 2, Active, 1);
        Sql("INSERT INTO ServiceInstance_Request (Id, Status, ServiceInstance_Id) VALUES (@p0, @p2, @p3), (@p1, @p2, @p3)", 2, 3, Wait, 2);
        // Activity 2 is on the Subscription path and activity 3 on another path. Only the
        // Subscription one is expected to be finished, and only when the service is not
        // instanciated.
        Sql("INSERT INTO RequestActivity (Id, Status, Path, ServiceInstance_Request_Id) VALUES (@p0, @p2, @p3, @p0), (@p1, @p2, @p4, @p1)", 2, 3, Wait, "Subscription", "Other");
        Run("1");
        Assert.Equal(earlierStatus, Status("RequestActivity", 2));
        Assert.Equal(earlierStatus, Status("ServiceInstance_Request", 2));
        Assert.Equal(Wait, Status("RequestActivity", 3));
        Assert.Equal(Wait, Status("RequestActivity", 1));
        Assert.Equal("1", Get("State"));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void AnInstanceThatIsNotActiveFinishesTheSubscription(int state)
    {
        // States 1 and 2 both lead to state 3 once the instance is no longer Active.
        Set("State", state);
        Sql("UPDATE ServiceInstance SET Status = @p0", Canceled);
        Run("1");
        Assert.Equal(Finished, Status("RequestActivity", 1));
        Assert.Equal(Finished, Status("ServiceInstance_Request", 1));
        Assert.Equal(Canceled, Status("ServiceInstance", 1));
        Assert.Equal("3", Get("State"));
    }

    [Fact]
    public void AnExtendedSubscriptionStartsOver()
    {
        Set("State", 2);
        // An end date 20 days ahead in state 2 sends the subscription back to state 0.
        Set("SubscriptionEndDate", DateTime.Now.AddDays(20));
        Sql("UPDATE RequestActivity SET Status = @p0", Blocked);
        Run("1");
        Assert.Equal(Wait, Status("RequestActivity", 1));
        Assert.Equal("0", Get("State"));
    }

    [Fact]
    public void AnEndedSubscriptionIsAnError()
    {
        Set("State", 3);
        Run("1");
        Assert.Equal(Error, Status("RequestActivity", 1));
        Assert.Equal("3", Get("State"));
    }

    [Fact]
    public void ARunWithoutAKnownActivityLogsAndSavesNothing()
    {
        // First runs with no arguments, then with unknown id 9. Each run must print its message
        // and leave the database untouched.
        Assert.Contains("The first argument must be the id of a request activity.", Run());
        Assert.Contains("No request activity with this id.", Run("9"));
        Assert.Null(Get("State"));
        Assert.Equal(Wait, Status("RequestActivity", 1));
        Assert.Null(Sql("SELECT WaitUntil FROM RequestActivity WHERE Id = 1") as DateTime?);
    }

    [Fact]
    public void TheReminderIsMailedToTheOwnerBeforeTheEnd()
    {
        // The unique subject picks this test's mail out of the relay's shared mail folder.
        string subject = "Reminder " + Guid.NewGuid();
        // Midnight is used so that WaitUntil can be compared exactly rather than within a minute.
        DateTime end = DateTime.Now.AddDays(3).Date;
        Set("State", 1);
        Set("SubscriptionEndDate", end);
        Set("ReminderMailSubject", subject);
        Set("ReminderMailBody", "<p>Extend it.</p>");
        Run("1");
        string mail = Directory.GetFiles(Path.Combine(Root, ".run/mail/new")).Select(File.ReadAllText).Single(m => m.Contains("Subject: " + subject));
        Assert.Contains("To: jdoe@orbitra.test", mail);
        Assert.Contains("Content-Type: text/html", mail);
        Assert.Contains("<p>Extend it.</p>", mail);
        Assert.Equal("2", Get("State"));
        Assert.Equal(Wait, Status("RequestActivity", 1));
        Assert.Equal(end, WaitUntil());
    }

    [Theory]
    [InlineData("1", "jdoe")]
    [InlineData("10025", "nobody")]
    public void WithoutARelayOrAnOwnerInTheDirectoryTheReminderWaits(string relayPort, string owner)
    {
        Set("State", 1);
        Set("SubscriptionEndDate", DateTime.Now.AddDays(3));
        // Port 1 gives no relay, and "nobody" is not in the directory. In either case the state
        // stays 1 and the activity waits to try again.
        Sql("UPDATE Setting SET Value = @p0 WHERE Name = @p1; UPDATE \"User\" SET UserID = @p2", relayPort, "MailRelayPort", owner);
        Run("1");
        Assert.Equal("1", Get("State"));
        Assert.Equal(Wait, Status("RequestActivity", 1));
    }

    [Theory]
    [InlineData(200, Finished, "3")]
    [InlineData(500, Error, "1")]
    public void TheEndChecksOutTheCancelWorkflow(int answer, int result, string state)
    {
        using var api = new HttpListener();
        // Takes the place of the request API at a fixed address and answers exactly one call with
        // the status under test, on a background task.
        api.Prefixes.Add("http://127.0.0.1:10081/");
        api.Start();
        var request = Task.Run(() =>
        {
            HttpListenerContext context = api.GetContext();
            string call = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = answer;
            context.Response.Close();
            return call;
        });
        Set("State", 1);
        Set("SubscriptionEndDate", DateTime.Now.AddDays(-1));
        Set("AlvotoRequestAPIUrl", "http://127.0.0.1:10081/");
        Run("1");
        Assert.True(request.Wait(5000));
        // The ids are all 1 from the example data, and the request body reads as []. A 200 answer
        // finishes the activity at state 3, while a 500 gives Error and keeps state 1. The
        // instance stays Active in both cases.
        Assert.Equal("POST /Subscription/User/1/ServiceInstance/1/Workflow/1/Checkout []", request.Result);
        Assert.Equal(result, Status("RequestActivity", 1));
        Assert.Equal(state, Get("State"));
        Assert.Equal(Active, Status("ServiceInstance", 1));
    }

    [Fact]
    public void TheEndCancelsTheInstanceOfAServiceWithoutCancelWorkflow()
    {
        // With no Service_Workflow rows there is no Cancel workflow to check out, so the program
        // cancels the instance itself.
        Sql("DELETE FROM Service_Workflow");
        Set("State", 2);
        Set("SubscriptionEndDate", DateTime.Now.AddDays(-1));
        Run("1");
        Assert.Equal(Canceled, Status("ServiceInstance", 1));
        Assert.Equal(Finished, Status("RequestActivity", 1));
        Assert.Equal("3", Get("State"));
    }
}
