/*
 * Keeps a local copy of the server's menu configuration in the UserData.db LiteDB file beside the
 * assembly and turns it into WinForms menus. DownloadMenus fetches groups and menus and merges
 * them into two collections by timestamp, and GetMenuItems later reads those collections to build
 * one parent item per visible group. Each leaf item's Tag carries a parameter dictionary holding
 * the menu's Url, which ReplaceUrl can expand by filling {$name$} placeholders with user, host and
 * server-supplied WBS values. Server calls block on the async post's Result.
 */
using GARSATO.CoDesign.lib;
using GARSATO.Lib;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using File = System.IO.File;

namespace GARSATO.CoDesign.lib
{
    public class MenuHelper
    {
        /// <summary>
        /// Posts an empty form to /Menu/Data and blocks on the result. When state is not "1" the
        /// server's msg is passed back and the local database is left unchanged; otherwise msg is
        /// empty and groups are merged before menus.
        /// </summary>
        public static void DownloadMenus(out string msg)
        {
            ApiHelper apihelper = new ApiHelper();
            Dictionary<string, string> dict = new Dictionary<string, string>();
           
            var result = apihelper.Post("/Menu/Data", dict).Result;
            JObject jsr = (JObject)JsonConvert.DeserializeObject(result);
            if (jsr["state"].ToString() != "1")
            {
                msg = jsr["msg"].ToString();
                return;
            }
            msg = "";
            List<config_MenuGroup> groups = JsonConvert.DeserializeObject<List<config_MenuGroup>>(jsr["groups"].ToString());
            List<config_Menu> menus = JsonConvert.DeserializeObject<List<config_Menu>>(jsr["menus"].ToString());

            UpdateMenuGroups(groups);
            UpdateMenus(menus);

        }

        /// <summary>
        /// Applies only incoming menus whose Stamp is strictly greater than the highest Stamp
        /// stored locally, matching on menuId to update in place or insert. For example, a local
        /// maximum of 100 with incoming stamps 90, 100 and 120 applies only the 120 row. An empty
        /// collection gives a threshold of 0. Rows are only added or changed here, never removed.
        /// </summary>
        private static void UpdateMenus(List<config_Menu> menus)
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\UserData.db"))
            {
                var col = db.GetCollection<config_Menu>("ConfigMenus");
                var cols = col.Query();
                long stamp = 0;
                if (cols.Count() > 0)
                {
                    stamp = cols.OrderByDescending(m => m.Stamp).FirstOrDefault().Stamp;
                }
                var menusupdate = menus.Where(m => m.Stamp > stamp);
                if (menusupdate.Count() > 0)
                {
                    foreach (config_Menu menu in menusupdate)
                    {
                        // Matched on menuId, the server-side key, so an existing row keeps the Id
                        // LiteDB gave it.
                        var mu = col.Query().Where(m => m.menuId == menu.menuId).FirstOrDefault();
                        if (mu != null)
                        {
                            mu.groupId = menu.groupId;
                            mu.IsHidden = menu.IsHidden;
                            mu.IsSplitter = menu.IsSplitter;
                            mu.Remark = menu.Remark;
                            mu.ShowIndex = menu.ShowIndex;
                            mu.Stamp = menu.Stamp;
                            mu.Title = menu.Title;
                            mu.Url = menu.Url;
                            col.Update(mu);
                        }
                        else
                        {
                            mu = new config_Menu();
                            mu.menuId = menu.menuId;
                            mu.groupId = menu.groupId;
                            mu.IsHidden = menu.IsHidden;
                            mu.IsSplitter = menu.IsSplitter;
                            mu.Remark = menu.Remark;
                            mu.ShowIndex = menu.ShowIndex;
                            mu.Stamp = menu.Stamp;
                            mu.Title = menu.Title;
                            mu.Url = menu.Url;
                            col.EnsureIndex(x => x.Id, true);
                            col.Insert(mu);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same stamp-threshold merge as UpdateMenus, for groups keyed by GroupId; each collection
        /// keeps its own threshold, so groups and menus are judged separately.
        /// </summary>
        private static void UpdateMenuGroups(List<config_MenuGroup> groups)
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\UserData.db"))
            {
                var col = db.GetCollection<config_MenuGroup>("ConfigMenuGroups");
                var cols = col.Query();
                long stamp = 0;
                if (cols.Count() > 0)
                {
                    stamp = cols.OrderByDescending(m => m.Stamp).FirstOrDefault().Stamp;
                }
                var groupsupdate = groups.Where(m => m.Stamp > stamp);
                if (groupsupdate.Count() > 0)
                {
                    foreach (config_MenuGroup g in groupsupdate)
                    {
                        var gu = col.Query().Where(m => m.GroupId == g.GroupId).FirstOrDefault();
                        if (gu != null)
                        {
                            gu.GroupName = g.GroupName;
                            gu.IsHidden = g.IsHidden;
                            gu.ShowIndex = g.ShowIndex;
                            gu.Stamp = g.Stamp;
                            col.Update(gu);
                        }
                        else
                        {
                            gu = new config_MenuGroup();
                            gu.GroupId = g.GroupId;
                            gu.GroupName = g.GroupName;
                            gu.IsHidden = g.IsHidden;
                            gu.ShowIndex = g.ShowIndex;
                            gu.Stamp = g.Stamp;
                            col.EnsureIndex(x => x.Id, true);
                            col.Insert(gu);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one top-level item per group with IsHidden 0, in ascending ShowIndex order, each
        /// holding its visible menus in ascending ShowIndex order. A group with no visible menus is
        /// still returned as an empty item. Every leaf gets the same click handler, so its Tag is
        /// what distinguishes one item from another.
        /// </summary>
        internal static MenuItem[] GetMenuItems(Dictionary<string, object> dict, EventHandler action)
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\UserData.db"))
            {
                var groupscol = db.GetCollection<config_MenuGroup>("ConfigMenuGroups");

                var menuscol = db.GetCollection<config_Menu>("ConfigMenus");

                List<MenuItem> lstmenus = new List<MenuItem>();
                var groups = groupscol.Query().Where(m => m.IsHidden == 0).OrderBy(m => m.ShowIndex, 1).ToList();
                foreach (config_MenuGroup g in groups)
                {
                    MenuItem gm = new MenuItem(g.GroupName);
                    var menus = menuscol.Query().Where(m => m.groupId == g.GroupId && m.IsHidden == 0).OrderBy(m => m.ShowIndex, 1).ToList();
                    foreach (config_Menu m in menus)
                    {
                        // Rows with a nonzero IsSplitter add nothing to the menu.
                        if (m.IsSplitter == 0)
                        {
                            MenuItem mi = new MenuItem(m.Title);
                           
                            // A fresh copy per item is needed: sharing dict would leave every Tag
                            // pointing at one dictionary whose Url is the last one written.
                            Dictionary<string, object> data = new Dictionary<string, object>();
                            foreach (var v in dict)
                            {
                                data.Add(v.Key, v.Value);
                            }
                            // A Url already in the caller's dict is overwritten, so the menu row's
                            // Url always wins.
                            if (!data.ContainsKey("Url"))
                            {
                                data.Add("Url", m.Url);
                            }
                            else
                            {
                                data["Url"] = m.Url;
                            }
                            mi.Tag = data;
                            mi.Click += action;
                            gm.MenuItems.Add(mi);
                        }
                    }

                    lstmenus.Add(gm);
                }
                return lstmenus.ToArray();
            }
        }

        internal static string ReplaceUrl(string url, Dictionary<string, object> data)
        {
            string newurl = url;
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("{\\$(?<para>.*?)\\$}");
            // Parameters are built once per call, including one blocking server request, before
            // any token is replaced.
            var paras = _GetUrlParas(data);
            newurl = regex.Replace(url, match =>
                                          {
                                              string para = match.Groups["para"].Value;
                                              if (paras.ContainsKey(para))
                                              {
                                                  return paras[para];
                                              }
                                              else
                                              {
                                                  return "";
                                              }
                                          }
                                         );

            return newurl;
        }
        /// <summary>
        /// Starts with UserCode, SessionKey and FlowServer2, which take precedence over same-named
        /// caller entries. data must contain parentid, or the indexer throws KeyNotFoundException
        /// before the request. Only when the server replies with state "1" are the caller's other
        /// entries and the three WBS ids added, each WBS id only if the caller did not supply it;
        /// otherwise just the three base values are returned.
        /// </summary>
        private static Dictionary<string, string> _GetUrlParas(Dictionary<string, object> data)
        {
            Dictionary<string, string> paras = new Dictionary<string, string>();
            paras.Add("UserCode", UserHelper.GetUserId());
            paras.Add("SessionKey", UserHelper.GetUserToken());
            string host = config.Instance().WebHost;
            if (host.StartsWith("http://"))
            {
                host = host.Substring("http://".Length);
            }
            paras.Add("FlowServer2", host);
            ApiHelper apihelper = new ApiHelper();
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("wbsid", data["parentid"].ToString());
            var result = apihelper.Post("/Project/GetWbsParas", dict).Result;
            JObject jsr = (JObject)JsonConvert.DeserializeObject(result);
            if (jsr["state"].ToString() == "1")
            {
                foreach (var k in data)
                {
                    if (!paras.ContainsKey(k.Key))
                    {
                        // A null value in data throws NullReferenceException here.
                        paras.Add(k.Key, k.Value.ToString());
                    }
                }
                if (!paras.ContainsKey("PrjWNID"))
                {
                    paras.Add("PrjWNID", jsr["PrjWNID"].ToString());
                }
                if (!paras.ContainsKey("SPrjWNID"))
                {
                    paras.Add("SPrjWNID", jsr["SPrjWNID"].ToString());
                }
                if (!paras.ContainsKey("SpeWNID"))
                {
                    paras.Add("SpeWNID", jsr["SpeWNID"].ToString());
                }
            }
            return paras;
        }
    }
}
