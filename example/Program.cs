/*
 * Runs the library's calls end to end as a front end would, optionally taking the connection
 * string from the first command-line argument. It creates a user and a project with two
 * activities, assigns the user to both, then signs in, reports time on the assigned activities,
 * prints the day's report and deletes one entry. Every save is followed by a fresh load, because
 * new rows get their IDs only in the database and are read back from the reloaded tables.
 */
using OnTime.DataAccessLayer;
using OnTime.DataSchema;
using System;
using System.Data;

namespace OnTime.Example
{
    // What a front end does with the library: dotnet run --project example -- "<connection string>"
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
                DataAccess.ConnectionString = args[0];

            //A user, a project, two activities of it and the user's assignments to them
            DsUsers users = Users.LoadUsers();
            // The first value is null; the row's ID is known only after saving and reloading.
            users.ProjectUsers.Rows.Add(null, "anna", "secret");
            Users.SaveUsers(users);
            // LastID gives the new user's ID only if the load lists the newest row last.
            int userID = LastID(Users.LoadUsers().ProjectUsers);

            DsProjects projects = Projects.LoadProjects();
            projects.Projects.Rows.Add(null, "Website");
            Projects.SaveProjects(projects);
            int projectID = LastID(Projects.LoadProjects().Projects);

            DsActivities activities = Activities.LoadActivities(projectID);
            activities.Activities.Rows.Add(null, projectID, "Design");
            activities.Activities.Rows.Add(null, projectID, "Testing");
            // The project ID goes to the save as well as into each row's second column.
            Activities.SaveActivities(activities, projectID);
            // Reloaded so the rows carry the ActivityIDs the loop below needs.
            activities = Activities.LoadActivities(projectID);
            Print("Activities of project " + projectID, activities.Activities);

            foreach (DataRow activity in activities.Activities.Rows)
            {
                int activityID = (int)activity["ActivityID"];
                DsAssignments assignments = Assignments.LoadAssignments(activityID);
                assignments.Assignments.Rows.Add(null, activityID, userID);
                Assignments.SaveAssignments(assignments, activityID);
            }

            //Sign in, report time on two activities and read the day's report
            userID = Users.AuthenticateUser("anna", "secret");
            // The tests expect -1 here when the name or password does not match; this line prints
            // the value either way.
            Console.WriteLine("Signed in as user " + userID);
            DataTable assigned = TimeReports.LoadActivitiesAssignedToUser(userID).Tables[0];
            Print("Assigned activities", assigned);

            DateTime day = new DateTime(2026, 12, 14);
            // Rows 0 and 1 exist only because the loop above assigned the user to both activities.
            TimeReports.InsertTimeReport((int)assigned.Rows[0]["AssignmentID"], day, 2.5m, "Mock-ups");
            TimeReports.InsertTimeReport((int)assigned.Rows[1]["AssignmentID"], day, 1.25m, "Test plan");
            DataTable report = TimeReports.LoadDailyReportedActivities(userID, day).Tables[0];
            Print("Report of " + day.ToShortDateString(), report);

            // The first row of the report loaded before the delete is removed from the database.
            TimeReports.DeleteTimeReport((int)report.Rows[0]["TimeReportID"]);
            // The title reads the ID from the report loaded before the delete, so it names the
            // removed row while the table printed is a fresh load.
            Print("After deleting report " + report.Rows[0]["TimeReportID"], TimeReports.LoadDailyReportedActivities(userID, day).Tables[0]);
        }

        private static int LastID(DataTable table)
        {
            // Column 0 holds the ID; an empty table makes the index -1 and throws.
            return (int)table.Rows[table.Rows.Count - 1][0];
        }

        /// <summary>
        /// Prints each row's values joined with " | ", one row per line, under the title.
        /// </summary>
        private static void Print(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
        }
    }
}
