/*
 * Maps four tables for LINQ to SQL through attributes: the DataContext exposes one Table field per
 * entity, Column attributes give SQL types and key or identity flags, and Association attributes
 * pair up by Name to link Customer with its Orders by CustomerID and with one CustomerProfile by
 * Code.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace SampleModel
{
    // A model as SqlMetal maps it, with only the members that the generator reads; the input of the README's example and the tests.
    public class SampleDataContext : DataContext
    {
        // Children are declared before their parent: the script must still create the parent first.
        public Table<Order> Orders;
        public Table<CustomerProfile> CustomerProfiles;
        public Table<Customer> Customers;
        public Table<OrderLine> OrderLines;

        public SampleDataContext(string connection) : base(connection) { }
    }

    [Table(Name = "Customers")]
    public class Customer
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int CustomerID;
        [Column(DbType = "NVarChar(10) NOT NULL", CanBeNull = false)]
        public string Code;
        [Column(DbType = "NVarChar(50)")]
        public string Name;
        [Column(DbType = "TinyInt NOT NULL")]
        public bool IsActive;
        [Association(Name = "Customer_Order", ThisKey = "CustomerID", OtherKey = "CustomerID")]
        public EntitySet<Order> Orders;
        /// <summary>
        /// Joins on Code, not the identity key; IsForeignKey = false makes Customer the parent side
        /// of the pair named Customer_CustomerProfile.
        /// </summary>
        [Association(Name = "Customer_CustomerProfile", ThisKey = "Code", OtherKey = "CustomerCode", IsUnique = true, IsForeignKey = false)]
        public CustomerProfile Profile;
    }

    /// <summary>
    /// Unlike the other tables, this name carries a dbo schema prefix.
    /// </summary>
    [Table(Name = "dbo.Orders")]
    public class Order
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int OrderID;
        [Column(DbType = "Int NOT NULL")]
        public int CustomerID;
        [Column(DbType = "Money NOT NULL")]
        public decimal Total;
        /// <summary>
        /// Shares its Name with Customer.Orders; IsForeignKey = true marks Order as the dependent
        /// side.
        /// </summary>
        [Association(Name = "Customer_Order", ThisKey = "CustomerID", OtherKey = "CustomerID", IsForeignKey = true)]
        public Customer Customer;
    }

    [Table(Name = "CustomerProfiles")]
    public class CustomerProfile
    {
        /// <summary>
        /// This string key doubles as the link to Customer.Code, so each customer has at most one
        /// profile.
        /// </summary>
        [Column(DbType = "NVarChar(10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
        public string CustomerCode;
        [Column(DbType = "NVarChar(200)")]
        public string Notes;
        [Association(Name = "Customer_CustomerProfile", ThisKey = "CustomerCode", OtherKey = "Code", IsUnique = true, IsForeignKey = true)]
        public Customer Customer;
    }

    [Table(Name = "OrderLines")]
    public class OrderLine
    {
        /// <summary>
        /// With LineNumber it forms a composite key; no Association ties this table to Order.
        /// </summary>
        [Column(DbType = "Int NOT NULL", IsPrimaryKey = true)]
        public int OrderID;
        [Column(DbType = "Int NOT NULL", IsPrimaryKey = true)]
        public int LineNumber;
        [Column(DbType = "Int NOT NULL")]
        public int Quantity;
    }
}
