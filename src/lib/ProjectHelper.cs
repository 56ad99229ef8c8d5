/*
 * Records which projects have been selected, one row per ProjectId, in the SelectProjectRecords
 * collection of ProjectData.db beside the assembly. Saving a selection looks the project up and
 * then inserts or updates it with the current user and time. Readers order rows by SelectedDate
 * newest first to give the latest project or a comma-joined list. Each method opens and closes its
 * own database handle, so a lookup and the write that follows it use separate connections.
 */
using GARSATO.Lib;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSATO.CoDesign.lib
{
    public class ProjectHelper
    {
        /// <summary>
        /// Returns the ProjectId of the newest record in the collection, or an empty string when no
        /// record exists.
        /// </summary>
        public static string GetLastedSelectProjectId()
        {
            string projectid = "";
            string userid = UserHelper.GetUserId();
            var lstprojects = GetSelectProjectRecords(userid);
            if (lstprojects != null && lstprojects.Count > 0)
            {
                projectid = lstprojects.FirstOrDefault().ProjectId;
            }
            return projectid;
        }

        public static List<ProjectRecord> GetSelectProjectRecords(string userid)
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\ProjectData.db"))
            {
                var col = db.GetCollection<ProjectRecord>("SelectProjectRecords");
                return col.Query().OrderByDescending(d => d.SelectedDate).ToList();
            }
        }

        /// <summary>
        /// Keeps one record per ProjectId: an existing row is updated with the current user and
        /// local time instead of gaining a duplicate, which moves it to the front of the
        /// date-ordered lists.
        /// </summary>
        internal static void SaveSelectProjectRecord(string projectid)
        {
            string userid = UserHelper.GetUserId();
            var record = GetSelectProjectRecord(projectid);
            if (record == null)
            {
                record = new ProjectRecord();
                record.ProjectId = projectid;
                record.SelectedUserId = userid;
                record.SelectedDate = DateTime.Now;
                _insert(record);
            }
            else
            {
                record.SelectedUserId = userid;
                record.SelectedDate = DateTime.Now;
                _update(record);
            }
        }

        private static ProjectRecord GetSelectProjectRecord(string projectid)
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\ProjectData.db"))
            {
                var col = db.GetCollection<ProjectRecord>("SelectProjectRecords");

                col.EnsureIndex(x => x.Id, true);
                // FirstOrDefault gives null when the project has no record, which sends
                // SaveSelectProjectRecord down the insert path.
                return col.Query().Where(r => r.ProjectId == projectid).FirstOrDefault();
            }
        }

        /// <summary>
        /// Update matches on Id, so the record must be one read from the collection, as
        /// SaveSelectProjectRecord does.
        /// </summary>
        private static void _update(ProjectRecord record)
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\ProjectData.db"))
            {
                var col = db.GetCollection<ProjectRecord>("SelectProjectRecords");
                col.EnsureIndex(x => x.Id, true);
                col.Update(record);
            }
        }



        private static void _insert(ProjectRecord record)
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\ProjectData.db"))
            {
                var col = db.GetCollection<ProjectRecord>("SelectProjectRecords");
                col.EnsureIndex(x => x.Id, true);
                col.Insert(record);
            }
        }

        /// <summary>
        /// Joins every stored ProjectId with commas, newest selection first; for P1 and then P2
        /// selected later it returns P2,P1, and an empty string when there are none.
        /// </summary>
        internal static string GetSelectedProjects()
        {
            string userid = UserHelper.GetUserId();
            string projects = "";
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\ProjectData.db"))
            {
                var col = db.GetCollection<ProjectRecord>("SelectProjectRecords");
                var list = col.Query().OrderByDescending(d => d.SelectedDate).ToList();
                if (list != null && list.Count > 0)
                {
                    list.ForEach(r => 
                   {
                       if (projects == "")
                       {
                           projects += r.ProjectId;
                       }
                       else
                       {
                           projects = projects + "," + r.ProjectId;
                       }
                   }); 
                }

                return projects;
            }
        }
    }

    public class ProjectRecord
    {
        /// <summary>
        /// Left empty on new records and filled by LiteDB on insert; it is the key Update matches
        /// on.
        /// </summary>
        public ObjectId Id { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string PhaseName { get; set; }
        public DateTime SelectedDate { get; set; }
        public string SelectedUserId { get; set; }

    }
}
