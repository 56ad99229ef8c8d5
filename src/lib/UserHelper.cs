using GARSATO.Lib;
using LiteDB;
using System.IO;
using System.Reflection;

namespace GARSATO.CoDesign.lib
{
    /// <summary>
    /// Reads the signed-in user that the login program leaves in UserData.db; empty strings when
    /// nobody is signed in.
    /// </summary>
    public class UserHelper
    {
        public static string GetUserId()
        {
            UserModel user = GetUser();
            return user == null ? "" : user.UserId;
        }

        public static string GetUserName()
        {
            UserModel user = GetUser();
            return user == null ? "" : user.UserName;
        }

        public static string GetUserToken()
        {
            UserModel user = GetUser();
            return user == null ? "" : user.Token;
        }

        private static UserModel GetUser()
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (var db = new LiteDatabase(path + "\\UserData.db"))
            {
                return db.GetCollection<UserModel>("LoginUser").Query().FirstOrDefault();
            }
        }
    }
}

namespace GARSATO.Lib
{
    /// <summary>
    /// The "LoginUser" record of UserData.db.
    /// </summary>
    public class UserModel
    {
        public ObjectId Id { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Token { get; set; }
    }
}
