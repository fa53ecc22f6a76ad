using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using PriteTra.Update.Client;
using ResourceMessages;
using UpdateContracts;
using UpdateErrors;
using Xunit;

namespace UpdateLauncher.Tests
{
    public class SqlTests
    {
        private readonly string _root = Support.NewRoot();

        private static XmlElement Component(string attributes)
        {
            XmlDocument document = new XmlDocument();
            // Every component built here has the name "db", which the missing-attribute messages
            // repeat.
            document.LoadXml("<component type=\"sql\" name=\"db\" " + attributes + " />");
            return document.DocumentElement;
        }

        [Fact]
        public void ScriptRunsWhenAppliedAndItsRevertScriptWhenReverted()
        {
            string database = Path.Combine(_root, "data.db");
            using (StandIn server = new StandIn("python3", "tds_stub.py", database))
            {
                Support.LoadSettings(_root, "", "DataBaseConnection", "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=sa;Encrypt=false");
                File.WriteAllText(Support.Cache("create.sql"), "CREATE TABLE items (name TEXT); INSERT INTO items VALUES ('a'); INSERT INTO items VALUES ('b');");
                File.WriteAllText(Support.Cache("drop.sql"), "DROP TABLE items;");
                File.WriteAllText(Support.Cache("bad.sql"), "SELECT FROM nowhere;");
                IXmlUpdater handler = Configuration.GetAction("sql");
                XmlElement component = Component("executeBeforeRemove=\"create.sql\" executeAfterCopy=\"drop.sql\"");

                handler.UpdateNode(Configuration.GetUpdateFolder(), Configuration.GetCacheFolder(), component);
                Assert.Equal("a,b", Query(database, "SELECT group_concat(name) FROM items"));
                handler.InsertNode(Configuration.GetUpdateFolder(), Configuration.GetCacheFolder(), component);
                // The revert script dropped the only table, so sqlite_master has no rows left.
                Assert.Equal("0", Query(database, "SELECT count(*) FROM sqlite_master"));
                // A script error comes out as SqlException rather than being wrapped.
                Assert.Throws<SqlException>(() => handler.UpdateNode(Configuration.GetUpdateFolder(), Configuration.GetCacheFolder(), Component("executeBeforeRemove=\"bad.sql\"")));
            }
        }

        [Fact]
        public void ComponentWithoutItsScriptAttributeIsRefused()
        {
            Support.LoadSettings(_root);
            IXmlUpdater handler = Configuration.GetAction("sql");
            // No server runs in this test, so the UpdateException shows the attribute is checked
            // before any script is executed.
            Exception error = Assert.Throws<UpdateException>(() => handler.UpdateNode(Configuration.GetUpdateFolder(), Configuration.GetCacheFolder(), Component("")));
            Assert.Equal(string.Format(LocalizedText.AttributeMissingText(), "db", "executeBeforeRemove"), error.Message);
            error = Assert.Throws<UpdateException>(() => handler.InsertNode(Configuration.GetUpdateFolder(), Configuration.GetCacheFolder(), Component("")));
            Assert.Equal(string.Format(LocalizedText.AttributeMissingText(), "db", "executeAfterCopy"), error.Message);
        }

        private static string Query(string database, string sql)
        {
            return Support.Run("python3", "-c \"import sqlite3, sys; print(sqlite3.connect(sys.argv[1]).execute(sys.argv[2]).fetchone()[0])\" \"" + database + "\" \"" + sql + "\"");
        }
    }
}
