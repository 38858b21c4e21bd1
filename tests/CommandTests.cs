using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.DLinq.Expressions;
using System.Expressions;
using System.Query;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    public class CommandTests
    {
        private readonly ITestOutputHelper _out;
        public CommandTests(ITestOutputHelper o) { _out = o; }
        private static readonly ParameterExpression C = Expression.Parameter(typeof(Customer), "c");
        private static Expression M(string member) { return Expression.Field(C, typeof(Customer).GetField(member)); }
        private static LambdaExpression L(Expression body) { return QueryExpression.Lambda(body, C); }
        private static MemberAssignment Set(string member, object value) { return Expression.Bind(typeof(Customer).GetField(member), Expression.Constant(value)); }
        private static Expression NewCustomer(decimal id, string name, string city)
        {
            return Expression.MemberInit(Expression.New(typeof(Customer)), Set("CustomerId", id), Set("Name", name), Set("City", city), Set("Created", new DateTime(2024, 5, 6)));
        }
        private static Expression IdIs(decimal id) { return Expression.EQ(M("CustomerId"), Expression.Constant(id)); }

        [Fact]
        public void Probe()
        {
            var db = new Sales(Sales.NewDatabase());
            db.Log = new System.IO.StringWriter();
            Expression ins = new InsertCommand(db.Customers.Expression, NewCustomer(4m, "Dan", "Oslo"), null);
            _out.WriteLine(db.GetQueryText(ins));
            Expression upd = new UpdateCommand(QueryExpression.Where(db.Customers.Expression, L(IdIs(4m))), L(Expression.EQ(M("City"), Expression.Constant("Oslo"))), new[] { Set("City", "Bergen") }, null);
            _out.WriteLine(db.GetQueryText(upd));
            Expression del = new DeleteCommand(QueryExpression.Where(db.Customers.Expression, L(IdIs(4m))));
            _out.WriteLine(db.GetQueryText(del));
            Expression insr = new InsertCommand(db.Customers.Expression, NewCustomer(5m, "Eve", "Rome"), L(M("Name")));
            _out.WriteLine(db.GetQueryText(insr));
        }
    }
}
