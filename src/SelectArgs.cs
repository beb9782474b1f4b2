/*
 * Holds reflection data alongside the expression and SQL text passed to SqlExpressionArgs: a type,
 * a constructor and a read-only member list, plus a name-keyed member map and a member list.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.ObjectModel;
using Obmetra.FrameWork7.ORM.Linq;

namespace Obmetra.FrameWork7.ORM
{
	public class SelectArgs:SqlExpressionArgs
	{
		/// <summary>
		/// The map and the list are created empty here and have private setters, so callers fill
		/// them but never replace them.
		/// </summary>
		public SelectArgs(Expression exp,string sql="")
			: base(exp, sql)
		{
			this.ExistMembers = new Dictionary<string, MemberInfo>();
			this.AnonymousMembers = new List<MemberInfo>();
		}

		public ReadOnlyCollection<MemberInfo> Members { get; set; }

		public Dictionary<string,MemberInfo> ExistMembers { get;private set; }

		public ConstructorInfo Constructor { get; set; }

		public List<MemberInfo> AnonymousMembers { get;private set; }

		public Type Type { get; set; }
	}
}
