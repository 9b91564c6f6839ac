/*
 * Calls the data access layer's public methods against a freshly started server that
 * StandInFixture provides once for the whole class. Most tests build their own World through
 * NewWorld, which is a uniquely named user and project with two activities and the user's
 * assignments to them, so assertions do not depend on rows left by other tests in the shared
 * database. AddChangeDelete runs the common round trip for each editable table: two inserts, one
 * update and one delete, each checked by reloading. The remaining tests cover sign-in, the
 * time-report queries, transactions, the raw SQL helpers, stored procedures and errors.
 */
using OnTime.DataSchema;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace OnTime.DataAccessLayer.Tests
{
    // Tests of the library's public calls as a front end makes them, against the stand-in
    public class DataAccessLayerTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// The fixed day for all time reports; DayLists adds one day to check that other days are
        /// left out.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 14);

        // A new user assigned to two activities (Design, Testing) of a new project
        private class World
        {
            /// <summary>
            /// The "N" format gives 32 hex digits without hyphens, used as both user and project
            /// name so Find can pick the new rows out of the shared tables.
            /// </summary>
            public string Name = Guid.NewGuid().ToString("N");
            public int User, Project;
            /// <summary>
            /// Index 0 is Design and 1 is Testing; Assignments[i] is the user's assignment to
            /// Activities[i].
            /// </summary>
            public int[] Activities = new int[2], Assignments = new int[2];
        }

        private static World NewWorld()
        {
            World w = new World();
            DsUsers users = Users.LoadUsers();
            users.ProjectUsers.Rows.Add(null, w.Name, "pw");
            Users.SaveUsers(users);
            // Searched by name in column 1, because other tests have added users to the same
            // table.
            w.User = (int)Find(Users.LoadUsers().ProjectUsers, 1, w.Name)["ProjectUserID"];
            DsProjects projects = Projects.LoadProjects();
            projects.Projects.Rows.Add(null, w.Name);
            Projects.SaveProjects(projects);
            w.Project = (int)Find(Projects.LoadProjects().Projects, 1, w.Name)["ProjectID"];
            DsActivities activities = Activities.LoadActivities(w.Project);
            activities.Activities.Rows.Add(null, w.Project, "Design");
            activities.Activities.Rows.Add(null, w.Project, "Testing");
            Activities.SaveActivities(activities, w.Project);
            // Rows[0] and Rows[1] are taken as Design and Testing, so activities must load in
            // insertion order, as ActivitiesOfAProject asserts.
            DataTable saved = Activities.LoadActivities(w.Project).Activities;
            for (int i = 0; i < 2; i++)
            {
                w.Activities[i] = (int)saved.Rows[i]["ActivityID"];
                DsAssignments assignments = Assignments.LoadAssignments(w.Activities[i]);
                assignments.Assignments.Rows.Add(null, w.Activities[i], w.User);
                Assignments.SaveAssignments(assignments, w.Activities[i]);
                // The activity is new, so its single assignment is at row 0.
                w.Assignments[i] = (int)Assignments.LoadAssignments(w.Activities[i]).Assignments.Rows[0]["AssignmentID"];
            }
            return w;
        }

        /// <summary>
        /// Returns null when no row matches; Equals compares boxed values, so the column's type
        /// must match the value's, and an int never equals a long.
        /// </summary>
        private static DataRow Find(DataTable table, int column, object value)
        {
            return table.Rows.Cast<DataRow>().FirstOrDefault(r => r[column].Equals(value));
        }

        private static object[] Column(DataTable table, string column)
        {
            // Returns boxed values so Assert.Equal can compare them with object arrays.
            return table.Rows.Cast<DataRow>().Select(r => r[column]).ToArray();
        }

        // Saves two added rows, then one changed and one deleted, each read back through load
        private static DataTable AddChangeDelete(Func<DataTable> load, Action<DataTable> save, int column, object[] a, object[] b, object changed)
        {
            DataTable table = load();
            // The table may already hold rows from earlier tests, so counts are checked against
            // this baseline.
            int count = table.Rows.Count;
            table.Rows.Add(a);
            table.Rows.Add(b);
            save(table);
            table = load();
            Assert.Equal(count + 2, table.Rows.Count);
            // Changes the searched column itself, so afterwards a's old value must be gone and the
            // new value present; for projects, name+"a" becomes name+"c".
            Find(table, column, a[column])[column] = changed;
            // Delete only marks the row, so the save can remove it from the database; Rows.Remove
            // would drop it from the table without any delete.
            Find(table, column, b[column]).Delete();
            save(table);
            table = load();
            Assert.Equal(count + 1, table.Rows.Count);
            Assert.NotNull(Find(table, column, changed));
            Assert.Null(Find(table, column, a[column]));
            Assert.Null(Find(table, column, b[column]));
            return table;
        }

        [Fact]
        public void Projects_AreLoadedAndSaved()
        {
            string name = Guid.NewGuid().ToString("N");
            // The loaded table belongs to a typed DataSet, so casting t.DataSet hands the save the
            // whole set it expects.
            AddChangeDelete(() => Projects.LoadProjects().Projects, t => Projects.SaveProjects((DsProjects)t.DataSet),
                1, new object[] { null, name + "a" }, new object[] { null, name + "b" }, name + "c");
        }

        [Fact]
        public void Users_AreLoadedAndSaved()
        {
            string name = Guid.NewGuid().ToString("N");
            DataTable users = AddChangeDelete(() => Users.LoadUsers().ProjectUsers, t => Users.SaveUsers((DsUsers)t.DataSet),
                1, new object[] { null, name + "a", "pa" }, new object[] { null, name + "b", "pb" }, name + "c");
            // Renaming the user leaves the password of row a untouched.
            Assert.Equal("pa", Find(users, 1, name + "c")["ProjectUserPassword"]);
        }

        [Fact]
        public void SignIn_GivesTheUserIDOrMinusOne()
        {
            World w = NewWorld();
            Assert.Equal(w.User, Users.AuthenticateUser(w.Name, "pw"));
            // A wrong password and an unknown name both give -1.
            Assert.Equal(-1, Users.AuthenticateUser(w.Name, "wrong"));
            Assert.Equal(-1, Users.AuthenticateUser(w.Name + "x", "pw"));
        }

        [Fact]
        public void ActivitiesOfAProject_AreLoadedAndSaved()
        {
            World w = NewWorld();
            // A second project with its own activities, so the load must filter by project.
            NewWorld();
            DataTable activities = AddChangeDelete(() => Activities.LoadActivities(w.Project).Activities,
                t => Activities.SaveActivities((DsActivities)t.DataSet, w.Project),
                2, new object[] { null, w.Project, "Review" }, new object[] { null, w.Project, "Deploy" }, "Audit");
            // Design and Testing come from NewWorld, Audit is Review renamed, and Deploy is gone.
            Assert.Equal(new object[] { "Design", "Testing", "Audit" }, Column(activities, "ActivityName"));
            Assert.All(Column(activities, "ProjectID"), id => Assert.Equal(w.Project, id));
        }

        [Fact]
        public void AssignmentsOfAnActivity_AreLoadedAndSaved()
        {
            World w = NewWorld(), other = NewWorld();
            int activity = w.Activities[0];
            DataTable assignments = AddChangeDelete(() => Assignments.LoadAssignments(activity).Assignments,
                t => Assignments.SaveAssignments((DsAssignments)t.DataSet, activity),
                2, new object[] { null, activity, other.User }, new object[] { null, activity, other.User + 1 }, other.User + 2);
            // The assignment NewWorld made stays first.
            Assert.Equal(w.Assignments[0], assignments.Rows[0]["AssignmentID"]);
            Assert.All(Column(assignments, "ActivityID"), id => Assert.Equal(activity, id));
        }

        [Fact]
        public void TimeReportsOfAUsersDay_AreLoadedAndSaved()
        {
            World w = NewWorld();
            DataTable reports = AddChangeDelete(() => TimeReports.LoadTimeReports(w.User, Day).TimeReports,
                t => TimeReports.SaveTimeReports((DsTimeReports)t.DataSet, w.User, Day),
                4, new object[] { null, w.Assignments[0], Day, 2.5m, "a" }, new object[] { null, w.Assignments[1], Day, 1m, "b" }, "c");
            // Skip(1) drops the generated TimeReportID.
            Assert.Equal(new object[] { w.Assignments[0], Day, 2.5m, "c" }, reports.Rows[0].ItemArray.Skip(1));
        }

        [Fact]
        public void ActivitiesAssignedToAUser_AreListed()
        {
            World w = NewWorld();
            NewWorld();
            DataTable assigned = TimeReports.LoadActivitiesAssignedToUser(w.User).Tables[0];
            Assert.Equal(new object[] { w.Assignments[0], w.Assignments[1] }, Column(assigned, "AssignmentID"));
            Assert.Equal(new object[] { "Design", "Testing" }, Column(assigned, "ActivityName"));
        }

        [Fact]
        public void DailyReport_ListsTheDaysActivities()
        {
            World w = NewWorld();
            TimeReports.InsertTimeReport(w.Assignments[0], Day, 2.5m, "mock-ups");
            TimeReports.InsertTimeReport(w.Assignments[1], Day, 1.25m, "test plan");
            DataTable report = TimeReports.LoadDailyReportedActivities(w.User, Day).Tables[0];
            // The report must list the same time reports, in the same order, as the plain load for
            // that user and day.
            Assert.Equal(Column(TimeReports.LoadTimeReports(w.User, Day).TimeReports, "TimeReportID"), Column(report, "TimeReportID"));
            Assert.Equal(new object[] { "Design", "Testing" }, Column(report, "ActivityName"));
            Assert.Equal(new object[] { 2.5m, 1.25m }, Column(report, "ReportedTimeAmount"));
            Assert.Equal(new object[] { "mock-ups", "test plan" }, Column(report, "Notes"));
        }

        [Fact]
        public void InsertTimeReport_AddsARowWithTheValues()
        {
            World w = NewWorld();
            TimeReports.InsertTimeReport(w.Assignments[1], Day, 7.75m, "tests");
            // Null notes are stored, and read back, as DBNull.
            TimeReports.InsertTimeReport(w.Assignments[0], Day, 1m, null);
            DataRowCollection rows = TimeReports.LoadTimeReports(w.User, Day).TimeReports.Rows;
            Assert.Equal(new object[] { w.Assignments[1], Day, 7.75m, "tests" }, rows[0].ItemArray.Skip(1));
            Assert.Equal(DBNull.Value, rows[1]["Notes"]);
        }

        [Fact]
        public void DeleteTimeReport_RemovesOnlyThatRow()
        {
            World w = NewWorld();
            TimeReports.InsertTimeReport(w.Assignments[0], Day, 1m, "gone");
            TimeReports.InsertTimeReport(w.Assignments[0], Day, 2m, "stays");
            DataTable reports = TimeReports.LoadTimeReports(w.User, Day).TimeReports;
            // Found by its notes in column 4, so only the first of the two reports is deleted.
            TimeReports.DeleteTimeReport((int)Find(reports, 4, "gone")["TimeReportID"]);
            Assert.Equal(new object[] { "stays" }, Column(TimeReports.LoadTimeReports(w.User, Day).TimeReports, "Notes"));
        }

        [Fact]
        public void Transactions_UndoRolledBackAndKeepCommittedWork()
        {
            World w = NewWorld();
            try
            {
                DataAccess.BeginTransaction();
                TimeReports.InsertTimeReport(w.Assignments[0], Day, 1m, "rolled back");
                DataAccess.RollbackTransaction();
                DataAccess.Connectionless = false;
                DataAccess.BeginTransaction();
                TimeReports.InsertTimeReport(w.Assignments[0], Day, 1m, "rolled back");
                DataAccess.RollbackTransaction();
                DataAccess.ReleaseResources();
                DataAccess.BeginTransaction();
                TimeReports.InsertTimeReport(w.Assignments[0], Day, 2m, "committed");
                DataAccess.CommitTransaction();
            }
            finally
            {
                DataAccess.ReleaseResources();
                // Restores Connectionless to true so later tests run in that mode.
                DataAccess.Connectionless = true;
            }
            Assert.Equal(new object[] { "committed" }, Column(TimeReports.LoadTimeReports(w.User, Day).TimeReports, "Notes"));
        }

        [Fact]
        public void SqlHelpers_LoadSaveExecuteAndTypeParameters()
        {
            string name = Guid.NewGuid().ToString("N");
            DataTable projects = DataAccess.LoadData("SELECT * FROM Projects").Tables[0];
            projects.Rows.Add(null, name);
            // The save is given the same SELECT the table was loaded with.
            DataAccess.SaveData("SELECT * FROM Projects", projects);
            SqlCommand cmd = DataAccess.CreateCommand("SELECT ProjectID, ProjectName FROM Projects WHERE ProjectName=@Name");
            DataAccess.AddParameter(cmd, "@Name", name);
            DataTable found = new DataSet().Tables.Add("Found");
            DataAccess.LoadData(cmd, found);
            Assert.Equal(name, found.Rows[0]["ProjectName"]);
            // LoadValue gives the first column of the first row, here the ProjectID.
            Assert.Equal(found.Rows[0]["ProjectID"], DataAccess.LoadValue(cmd));
            // The no-op update touches every project, so the affected-row count ExecuteSQL returns
            // equals COUNT(*).
            Assert.Equal(DataAccess.LoadValue("SELECT COUNT(*) FROM Projects"), DataAccess.ExecuteSQL("UPDATE Projects SET ProjectName=ProjectName"));
            // Each value maps to a DbType: string to String, int to Int32, decimal to Decimal,
            // DateTime to DateTime, bool to Boolean. Every call adds another @v to the same
            // command.
            Assert.Equal(new[] { DbType.String, DbType.Int32, DbType.Decimal, DbType.DateTime, DbType.Boolean },
                new object[] { "a", 1, 1m, Day, true }.Select(v => DataAccess.AddParameter(cmd, "@v", v).DbType));
        }

        [Fact]
        public void StoredProcedure_IsCommandWithReturnValueAndUnknownToTheServer()
        {
            SqlCommand cmd = DataAccess.CreateStoredProc("GetProjects");
            Assert.Equal(CommandType.StoredProcedure, cmd.CommandType);
            // The return value parameter is named "RETURN".
            Assert.Equal(ParameterDirection.ReturnValue, cmd.Parameters["RETURN"].Direction);
            // The server has no such procedure, so executing it throws.
            SqlException e = Assert.Throws<SqlException>(() => DataAccess.ExecuteSQL(cmd));
            Assert.Contains("Could not find stored procedure 'GetProjects'", e.Message);
        }

        [Fact]
        public void DayLists_LeaveOutOtherDaysAndOtherUsers()
        {
            World w = NewWorld(), other = NewWorld();
            TimeReports.InsertTimeReport(w.Assignments[0], Day, 1m, "today");
            TimeReports.InsertTimeReport(w.Assignments[0], Day.AddDays(1), 2m, "tomorrow");
            TimeReports.InsertTimeReport(other.Assignments[0], Day, 3m, "other user");
            Assert.Equal(new object[] { "today" }, Column(TimeReports.LoadTimeReports(w.User, Day).TimeReports, "Notes"));
            Assert.Equal(new object[] { "today" }, Column(TimeReports.LoadDailyReportedActivities(w.User, Day).Tables[0], "Notes"));
        }

        [Fact]
        public void Errors_RefusedSqlAndUnsupportedParameterTypesThrow()
        {
            Assert.Throws<SqlException>(() => DataAccess.LoadData("SELECT * FROM NoSuchTable"));
            SqlCommand cmd = DataAccess.CreateCommand("SELECT 1");
            // A uint (1u) is not among the supported types and gives a SystemException with this
            // message.
            Assert.Equal("Invalid data type", Assert.Throws<SystemException>(() => DataAccess.AddParameter(cmd, "@v", 1u)).Message);
        }
    }
}
