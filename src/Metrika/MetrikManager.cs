/*
 * Reads banner and page definitions from the banner database and writes banner show, click and bot
 * statistics back through stored procedures. Show and click records become an XML document whose
 * id_pages values are resolved against a fresh read of the pages table on every call. That XML
 * goes as one string parameter to banners_proc, with an action name choosing the operation. Bot
 * counts go through a separate procedure, one call per item over a single open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Renrilix.Partners.Domain.Metrik;
using System.Xml.Linq;

namespace Renrilix.Partners.Domain.DbStore.Metrika
{
    public sealed class MetrikManager : IMetrikManager
    {
        private readonly string _connectionString;
        public MetrikManager(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Maps each pages row into a PageItem. Client and place are read through ToString and then
        /// parsed, so they accept any numeric column type, but a NULL there or a client above 255
        /// makes the parse throw.
        /// </summary>
        public IList<PageItem> Pages()
        {
            const string queryString = @"SELECT [id_pages],[name],[OrderPos],[code],[client],[place] FROM [renrilix_banner].[dbo].[pages]";
            var result = new List<PageItem>();
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(queryString, conn))
            {
                cmd.CommandType = CommandType.Text;
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new PageItem
                        {
                            IdPages = (int)reader["id_pages"],
                            Client = byte.Parse(reader["client"].ToString()),
                            Code = (string)reader["code"],
                            Place = int.Parse(reader["place"].ToString())
                        };
                        result.Add(item);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Uses the same mapping style as Pages for the rows banners_proc returns under the
        /// WEB_BANNERS action. A NULL in any directly cast column throws InvalidCastException.
        /// </summary>
        public IList<BannerItem> AllBanners()
        {
            const string queryString = "renrilix.dbo.banners_proc";
            var result = new List<BannerItem>();
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(queryString, conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@action", "WEB_BANNERS");
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new BannerItem
                        {
                            IdBanners = (int)reader["id_banners"],
                            Client = byte.Parse(reader["client"].ToString()),
                            Path = (string)reader["path"],
                            IdCity = (int)reader["Id_city"],
                            Code = (string)reader["code"],
                            Place = int.Parse(reader["place"].ToString()),
                            Weight = (int)reader["weight"],
                            IdPages = (int)reader["id_pages"]
                        };
                        result.Add(item);
                    }
                }
            }
            return result;
        }
        public void AddPokazBannerov(IEnumerable<MetrikaItem> metrikaItems)
        {
            // Materializes the input once so the emptiness check and the XML building do not
            // enumerate the source twice.
            var items = metrikaItems as MetrikaItem[] ?? metrikaItems.ToArray();
            // An empty batch returns before any database work, including the pages read inside
            // MakeXml.
            if (!items.Any())
                return;
            var xml = MakeXml(items);
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.banners_proc", conn) { CommandType = CommandType.StoredProcedure })
            {
                cmd.Parameters.AddWithValue("@action", "WEB_STAT_SHOW");
                cmd.Parameters.AddWithValue("@xml", xml.ToString());
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public void AddClcik(ClickInfo click)
        {
            var xml = MakeXml(click);
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.banners_proc", conn) { CommandType = CommandType.StoredProcedure })
            {
                cmd.Parameters.AddWithValue("@action", "WEB_STAT_CLICK");
                cmd.Parameters.AddWithValue("@xml", xml.ToString());
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Produces one item element per record under a stat_click root. Here id_clients is always
        /// written as 1, while the click overload takes it from the click.
        /// </summary>
        private XDocument MakeXml(IEnumerable<MetrikaItem> metrikaItems)
        {
            var pages = Pages();
            // Month, day and hour are left-padded to two digits and minutes are fixed at zero. For
            // example, Month 3 and Hour 7 give a dt value of the form Y-03-D 07:00:00, so counts
            // are grouped per hour.
            const string itemPattern = "{0}-{1}-{2} {3}:00:00";
            var result = new XDocument(
                new XDeclaration("1.0", "utf-8", "true"),
                new XElement("stat_click",
                    metrikaItems.Select(el => {
                        // The preferred page has a Client one less than the record's Client, with
                        // the same Code and Place. For example, a record with Client 2 matches a
                        // page with Client 1.
                        var page = pages.FirstOrDefault(p => p.Client == el.Client -1 &&  p.Code == el.Page && p.Place == el.Place);
                        var idPage = page?.IdPages;
                        if (idPage == null)
                        {
                            // If no page fits that offset, any page with the same Code and Place
                            // is taken, namely the first one the query returned.
                            idPage = pages.FirstOrDefault(p => p.Code == el.Page && p.Place == el.Place)?.IdPages;
                        }
                        // When both lookups fail, idPages stays null and the id_pages element
                        // falls back to 1.
                        return new { item = el, idPages = idPage };
                    }).Select(p =>
                        new XElement("item",
                            new XElement("id_banners", p.item.BannerID),
                            new XElement("dt", string.Format(itemPattern, p.item.Year, p.item.Month.ToString().PadLeft(2, '0'), p.item.Day.ToString().PadLeft(2, '0'), p.item.Hour.ToString().PadLeft(2, '0'))),
                            new XElement("cnt", p.item.Pokazov),
                            new XElement("id_city", p.item.CityID),
                            new XElement("id_clients", 1),
                            new XElement("id_pages", p.idPages??1))
                    )));
            return result;
        }

        /// <summary>
        /// Builds the same stat_click layout for a single click by wrapping it in a one-element
        /// array, so the page lookup matches the show path exactly.
        /// </summary>
        private XDocument MakeXml(ClickInfo click)
        {
            var pages = Pages();
            // The click is stamped with the server's local clock at call time, truncated to the
            // hour.
            var now = DateTime.Now;
            const string itemPattern = "{0}-{1}-{2} {3}:00:00";
            var result = new XDocument(
                new XDeclaration("1.0", "utf-8", "true"),
                new XElement("stat_click",
                    new[] { click }.Select(el => {
                        var page = pages.FirstOrDefault(p => p.Client == el.Client - 1 && p.Code == el.Code && p.Place == el.Place);
                        var idPage = page?.IdPages;
                        if (idPage == null)
                        {
                            idPage = pages.FirstOrDefault(p => p.Code == el.Code && p.Place == el.Place)?.IdPages;
                        }
                        return new { item = el, idPages = idPage };
                    }).Select(p =>
                        new XElement("item",
                            new XElement("id_banners", p.item.IdBanners),
                            new XElement("dt", string.Format(itemPattern, now.Year, now.Month.ToString().PadLeft(2, '0'), now.Day.ToString().PadLeft(2, '0'), now.Hour.ToString().PadLeft(2, '0'))),
                            new XElement("banner_link", p.item.Link),
                            new XElement("ip", p.item.Ip),
                            new XElement("id_city", p.item.idCity),
                            new XElement("id_clients", p.item.IdClients),
                            new XElement("id_pages", p.idPages??1))
                    )));
            return result;
        }

        private void FillValues(MetrikaItem item, SqlCommand cmd)
        {
            if(item == null)
                return;
            cmd.Parameters["@id_city"].Value = item.CityID;
            cmd.Parameters["@count"].Value = item.Pokazov;
            cmd.Parameters["@year"].Value = item.Year;
            cmd.Parameters["@month"].Value = item.Month;
            cmd.Parameters["@day"].Value = item.Day;
            cmd.Parameters["@hour"].Value = item.Hour;
            cmd.Parameters["@minute"].Value = item.Minute;
            cmd.Parameters["@page"].Value = item.Page;
            cmd.Parameters["@banner_id"].Value = item.BannerID;
            // Invalid date parts, such as month 13, make the DateTime constructor throw before any
            // value reaches the database.
            cmd.Parameters["@up_time"].Value = new DateTime(item.Year, item.Month, item.Day, item.Hour, item.Minute, 0);
        }


        /// <summary>
        /// Parameters are declared once with fixed SQL types and sizes, and only their values
        /// change per item, so one command and one open connection serve the whole batch.
        /// </summary>
        public void AddBotCounter(IEnumerable<MetrikaItem> botItems)
        {
            const string sqlQuery = "bot_count_add_proc";
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(sqlQuery, conn) { CommandType = CommandType.StoredProcedure })
            {
                cmd.Parameters.Add(new SqlParameter("@ip", SqlDbType.VarChar, 100));
                cmd.Parameters.Add(new SqlParameter("@count", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@year", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@month", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@day", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@hour", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@minute", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@page", SqlDbType.VarChar, 255));
                cmd.Parameters.Add(new SqlParameter("@is_stat", SqlDbType.TinyInt));
                cmd.Parameters.Add(new SqlParameter("@banner_id", SqlDbType.Int, 4));
                cmd.Parameters.Add(new SqlParameter("@up_time", SqlDbType.DateTime));
                // @is_stat is the same for every row of the batch, so it is set once outside the
                // loop.
                cmd.Parameters["@is_stat"].Value = 126;
                conn.Open();
                // Each item runs its own ExecuteNonQuery with no surrounding transaction, so rows
                // already sent stay written if a later item throws. An empty input opens the
                // connection and sends nothing.
                foreach (var item in botItems)
                {
                    cmd.Parameters["@ip"].Value = item.Ip;
                    cmd.Parameters["@count"].Value = item.Pokazov;
                    cmd.Parameters["@year"].Value = item.Year;
                    cmd.Parameters["@month"].Value = item.Month;
                    cmd.Parameters["@day"].Value = item.Day;
                    cmd.Parameters["@hour"].Value = item.Hour;
                    cmd.Parameters["@minute"].Value = item.Minute;
                    cmd.Parameters["@page"].Value = item.Page;
                    cmd.Parameters["@banner_id"].Value = item.BannerID;
                    // up_time repeats the separate date fields as one DateTime with zero seconds.
                    // Invalid components throw ArgumentOutOfRangeException here and stop the batch
                    // partway through.
                    cmd.Parameters["@up_time"].Value = new DateTime(item.Year, item.Month, item.Day, item.Hour, item.Minute, 0);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
