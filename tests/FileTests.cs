/*
 * Checks the values that Dictionary, FunctionCode, FunctionCodeM2N and Settings give for names
 * they know, and what each does with a name it lacks. For an unknown name, FunctionCode leaves its
 * fields null, FunctionCodeM2N throws, and Dictionary returns the text unchanged.
 */
using System;
using Xunit;

namespace SyveRix.DataLayer.Tests
{
    public class FileTests
    {
        [Fact]
        public void DictionaryReplacesRowsOfTheTypeInFileOrder()
        {
            // The second row replaces what the first one brought in.
            Dictionary d = new Dictionary("N2M");
            Assert.Equal("select * from ORDERS_2026", d.DODICTO("select * from @@Table"));
            // An entry without a name loads as an empty name, and replaces nothing.
            d._dictionary.Rows.Add("", "x");
            Assert.Equal("select * from ORDERS_2026", d.DODICTO("select * from @@Table"));
        }

        [Fact]
        public void UnknownDictionaryTypeLeavesTheText()
        {
            Assert.Equal("select * from @@Table", new Dictionary("M2N").DODICTO("select * from @@Table"));
        }

        [Fact]
        public void FunctionCodeReadsProceduresAndAfterActions()
        {
            FunctionCode f = new FunctionCode("Orders");
            Assert.Equal(new[] { "N2M01", "N2M_InsertOrder", "N2M_ProcessOrder", "N2M_DeleteOrder" },
                new[] { f.functioncode, f.insertprocedure, f.processprocedure, f.deleteprocedure });
            // Assert.Single also fails unless AfterAction holds exactly one entry, and that entry
            // must be indexable by "procedure".
            Assert.Equal("N2M_AfterOrders", Assert.Single(f.AfterAction)["procedure"]);
        }

        [Fact]
        public void UnknownFunctionCodeLeavesFieldsNull()
        {
            FunctionCode f = new FunctionCode("Invoices");
            // new string[4] is four nulls, so all four fields are expected to be null.
            Assert.Equal(new string[4], new[] { f.functioncode, f.insertprocedure, f.processprocedure, f.deleteprocedure });
            Assert.Null(f.AfterAction);
        }

        [Fact]
        public void FunctionCodeM2NReadsEightColumns()
        {
            FunctionCodeM2N f = new FunctionCodeM2N("Orders");
            Assert.Equal(new[] { "M2N01", "M2N_ReadOrders", "M2N_ReadLines", "M2N_ReadCustomers", "Orders", "Order", "OrderLine", "Customer" },
                new[] { f.functioncode, f.processprocedure, f.processprocedure1, f.processprocedure2, f.datasetname, f.datatablename, f.datatablename1, f.datatablename2 });
        }

        [Fact]
        public void UnknownFunctionCodeM2NThrows()
        {
            // Unlike FunctionCode, an unknown name here throws IndexOutOfRangeException instead of
            // leaving the fields null, so callers must expect the exception.
            Assert.Throws<IndexOutOfRangeException>(() => new FunctionCodeM2N("Invoices"));
        }

        [Fact]
        public void ConnectionStringComesFromTheConfig()
        {
            // StandIn in SqlTests takes the port from the text after the comma in this Data
            // Source, so the setting must keep the host,port form.
            Assert.StartsWith("Data Source=127.0.0.1,", Settings.GetConnectionString());
        }
    }
}
