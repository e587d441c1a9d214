/*
 * Builds a small Products table and a CountDearer procedure through one DbManager, inserts three
 * priced rows with parameters, reads them back into Product objects and prints them, then runs the
 * procedure and prints its output count. Product.Map gets each row by column name, so the SELECT's
 * column names and Map's must agree.
 */
using System;
using System.Data;
using Dravora.Contracts;
using Dravora.Data;

namespace Example
{
    /// <summary>
    /// Fills itself from a row of Products.
    /// </summary>
    public sealed class Product : IMapDravoraDataRecord
    {
        public int Id;
        public string Name;
        public decimal Price;

        public void Map(IDataRecord record)
        {
            Id = record.GetInt32("Id");
            Name = record.GetString("Name");
            Price = record.GetDecimal("Price");
        }
    }

    public static class Program
    {
        public static void Main()
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE IF NOT EXISTS Products (Id int, Name nvarchar(50), Price decimal(10,2))").ExecuteNonQuery();
                // Emptying the table first keeps Ids 1 to 3 from repeating when the program runs
                // again against the same database.
                db.SetCommand("DELETE FROM Products").ExecuteNonQuery();
                db.SetCommand("CREATE PROCEDURE CountDearer @price decimal(10,2), @count int OUTPUT AS " +
                    "SET @count = (SELECT COUNT(*) FROM Products WHERE Price > @price)").ExecuteNonQuery();

                string[] names = { "Pen", "Notebook", "Stapler" };
                decimal[] prices = { 1.20m, 3.50m, 7.95m };
                for (int i = 0; i < names.Length; i++)
                {
                    db.SetCommand(CommandType.Text, "INSERT INTO Products VALUES (@id, @name, @price)",
                        db.Parameter("@id", i + 1), db.Parameter("@name", names[i]), db.Parameter("@price", prices[i])).ExecuteNonQuery();
                }

                // Map reads Id, Name and Price by name, so this SELECT has to return columns with
                // exactly those names.
                foreach (Product product in db.SetCommand("SELECT Id, Name, Price FROM Products ORDER BY Id").ExecuteList<Product>())
                {
                    Console.WriteLine(product.Id + " " + product.Name + " " + product.Price);
                }

                db.SetSpCommand("CountDearer", 2.00m).ExecuteNonQuery();
                // The procedure counts prices above 2.00. Of 1.20, 3.50 and 7.95, only 3.50 and
                // 7.95 qualify, so the count is 2.
                Console.WriteLine("Products dearer than 2.00: " + db.OutputValues[0]);
            }
        }
    }
}
