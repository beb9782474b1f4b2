/*
 * Builds and caches mapping descriptions for entity classes (table name, key, version, auto-id and
 * column details) from EntityAttribute and PropertyAttribute, and compiles each property's getter
 * and setter into IL delegates so rows can be read and written without per-access reflection.
 * GetEntityMap(Type) walks the public properties, checks their types against the CLR-to-DbType
 * table and stores the result in a shared dictionary keyed by full type name. The string overload
 * resolves the name and then defers to it. The sub-entity overload copies column details from an
 * already built parent map onto another type's same-named properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Reflection.Emit;
using Obmetra.FrameWork7.Services.ORM;
namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    ///     数据库映射公共类
    /// </summary>
    /// <remarks>
    /// 使用制造动态方法替换反射,提高数据库读写效率
    /// </remarks>
    internal class EntityMapCommon
    {
        // 基元类型 Opcode 转换器  
        private static IDictionary<Type, OpCode> mValueTpyeOpCodes;

        //添加c#类型到，DbType的映射类型
        private static IDictionary<Type, DbType> mTpyeToDbType;

        /// <summary>
        /// Cache shared by all three GetEntityMap overloads; keys are either an entity's full type
        /// name or "parentFullName/childFullName" for sub-entity maps, so both kinds live side by
        /// side without clashing.
        /// </summary>
        private static IDictionary<string, EntityMap> mEntityMap;
        private static readonly Type mObjectType;
        /// <summary>
        /// Guards only the final check-then-add into the cache; building a map happens outside the
        /// lock, so two threads can build the same map at once and only the first one is stored.
        /// </summary>
        private static readonly object mLockObj;

        /// <summary>
        ///     类型初始化
        /// </summary>
        static EntityMapCommon()
        {
            mObjectType = typeof (object);
            mLockObj = new Object();
            mValueTpyeOpCodes = new Dictionary<Type, OpCode>();
            // Each entry is the indirect-load instruction CreateSetAction emits after unbox, which
            // leaves a pointer to the boxed value; value types not listed here, such as decimal,
            // DateTime, Guid or user structs, fall back to ldobj.
            mValueTpyeOpCodes.Add(typeof (sbyte), OpCodes.Ldind_I1);
            mValueTpyeOpCodes.Add(typeof (byte), OpCodes.Ldind_U1);
            mValueTpyeOpCodes.Add(typeof (char), OpCodes.Ldind_U2);
            mValueTpyeOpCodes.Add(typeof (short), OpCodes.Ldind_I2);
            mValueTpyeOpCodes.Add(typeof (ushort), OpCodes.Ldind_U2);
            mValueTpyeOpCodes.Add(typeof (int), OpCodes.Ldind_I4);
            mValueTpyeOpCodes.Add(typeof (uint), OpCodes.Ldind_U4);
            mValueTpyeOpCodes.Add(typeof (long), OpCodes.Ldind_I8);
            mValueTpyeOpCodes.Add(typeof (ulong), OpCodes.Ldind_I8);
            mValueTpyeOpCodes.Add(typeof (bool), OpCodes.Ldind_I1);
            mValueTpyeOpCodes.Add(typeof (double), OpCodes.Ldind_R8);
            mValueTpyeOpCodes.Add(typeof (float), OpCodes.Ldind_R4);

            //添加c#类型到，DbType的映射类型
            mTpyeToDbType = new Dictionary<Type, DbType>();
            // Only these nine CLR types are mappable; a mapped property of any other type (after
            // enum and generic reduction) makes GetEntityMap throw FormatException, while
            // GetDbType falls back to DbType.String.
            mTpyeToDbType.Add(typeof(String), DbType.String);
            mTpyeToDbType.Add(typeof(Decimal), DbType.Decimal);
            mTpyeToDbType.Add(typeof(int), DbType.Int32);
            mTpyeToDbType.Add(typeof(long), DbType.Int64);
            mTpyeToDbType.Add(typeof(Boolean), DbType.Boolean);
            mTpyeToDbType.Add(typeof(DateTime), DbType.DateTime);
            mTpyeToDbType.Add(typeof(Guid), DbType.Guid);
            mTpyeToDbType.Add(typeof(byte), DbType.Byte);
            mTpyeToDbType.Add(typeof(byte[]), DbType.Binary);
            //映射缓存会被多个线程同时读写
            mEntityMap = new ConcurrentDictionary<string, EntityMap>();
        }

        /// <summary>
        ///     创建Get方法的制造方法
        /// </summary>
        /// <param name="mi">MethodInfo</param>
        /// <param name="entityType">实体类型</param>
        /// <returns>取值委托</returns>
        /// <remarks>
        /// 使用制造get方法替换反射,提高数据库读写效率
        /// </remarks>
        private static Func<object, object> CreateGetFunction(MethodInfo mi, Type entityType)
        {
            // The emitted body amounts to "return (object)((EntityType)arg).get_X();": castclass
            // makes a non-entity argument throw InvalidCastException, and value-type results are
            // boxed so every property fits the one Func<object, object> shape.
            var method = new DynamicMethod("GetValue", mObjectType, new[] {mObjectType});
            var generator = method.GetILGenerator();
            generator.DeclareLocal(mObjectType);
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Castclass, entityType);
            generator.EmitCall(OpCodes.Call, mi, null);
            if (mi.ReturnType.IsValueType)
                generator.Emit(OpCodes.Box, mi.ReturnType);
            generator.Emit(OpCodes.Stloc_0);
            generator.Emit(OpCodes.Ldloc_0);
            generator.Emit(OpCodes.Ret);
            method.DefineParameter(1, ParameterAttributes.In, "value");
            return (Func<object, object>) method.CreateDelegate(typeof (Func<object, object>));
        }

        /// <summary>
        ///     创建set方法的制造方法
        /// </summary>
        /// <param name="mi">MethodInfo</param>
        /// <param name="entityType">实体类型</param>
        /// <returns>赋值委托</returns>
        /// <remarks>
        /// 使用制造动态方法替换反射,提高数据库读写效率
        /// </remarks>
        internal static Action<object, object> CreateSetAction(MethodInfo mi, Type entityType)
        {
            // Emits the equivalent of "((EntityType)obj).set_X((T)value);" where T is the setter's
            // single parameter type, so one Action<object, object> shape serves all properties.
            var method = new DynamicMethod("SetValue", null, new[] {mObjectType, mObjectType});
            var generator = method.GetILGenerator();
            var types = mi.GetParameters();
            var type = types[0].ParameterType;
            generator.DeclareLocal(type);
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Castclass, entityType);
            generator.Emit(OpCodes.Ldarg_1);
            // Value types are unboxed to a pointer and dereferenced with the opcode from
            // mValueTpyeOpCodes; for an int property this emits unbox int then ldind.i4. No
            // conversion is emitted, so the boxed value must be exactly T: an int boxed as long
            // fails the unbox.
            if (type.IsValueType)
            {
                generator.Emit(OpCodes.Unbox, type);
                if (mValueTpyeOpCodes.ContainsKey(type))
                {
                    generator.Emit(mValueTpyeOpCodes[type]);
                }
                else
                    generator.Emit(OpCodes.Ldobj, type);
            }
            else
                generator.Emit(OpCodes.Castclass, type);
            generator.EmitCall(OpCodes.Callvirt, mi, null);
            generator.Emit(OpCodes.Ret);
            method.DefineParameter(1, ParameterAttributes.In, "obj");
            method.DefineParameter(2, ParameterAttributes.In, "value");
            return (Action<object, object>) method.CreateDelegate(typeof (Action<object, object>));
        }

        /// <summary>
        /// 根据实体类全称获得实体映射类
        /// </summary>
        /// <param name="typename">类全称</param>
        /// <returns>EntityMap实体映射类实例</returns>
        public static EntityMap GetEntityMap(string typename)
        {
            
            // A cache hit answers at once; otherwise a name that Type.GetType cannot resolve
            // returns null instead of throwing, and a resolved one is built and cached under its
            // full name by the Type overload.
            if (mEntityMap.ContainsKey(typename))
                return mEntityMap[typename];
            Type entityType = Type.GetType(typename);
            if (entityType == null)
                return null;
            return GetEntityMap(entityType);
        }

        /// <summary>
        ///     根据类型信息获得实体映射类
        /// </summary>
        /// <param name="entityType">类型信息</param>
        /// <returns>EntityMap实体映射类实例</returns>
        public static EntityMap GetEntityMap(Type entityType)
        {
            var typeName = entityType.FullName;
            if (mEntityMap.ContainsKey(typeName))
                return mEntityMap[typeName];

            var entityMap = new EntityMap(typeName);
            EntityAttribute EntityAttribute = null;

            //获取实体类的特性标记
            foreach(Attribute att in entityType.GetCustomAttributes(true))
            {
                EntityAttribute = att as EntityAttribute;
                if (null != EntityAttribute)
                    break;
            }
            // Only the first EntityAttribute found is used; without one, TableName and EntityType
            // keep whatever EntityMap's constructor set.
            if (null != EntityAttribute)
            {
                entityMap.TableName = EntityAttribute.TableName;
                entityMap.EntityType = EntityAttribute.Type;
            }
            string fieldName=null;
            // Only properties carrying a PropertyAttribute are mapped; others are left out of
            // PropertyMap. fieldName holds the CLR property name, which is the PropertyMap key,
            // while the column name comes from the attribute.
            foreach (var prop in entityType.GetProperties())
            {
                fieldName = prop.Name;
                PropertyAttribute propAtt = null;
                //获取属性的的特性标记
                foreach (Attribute att in prop.GetCustomAttributes(true))
                {
                    propAtt = att as PropertyAttribute;
                    if (null != propAtt)
                        break;
                }

                if (null != propAtt)
                {
                    // With several IsPk properties, the last one in GetProperties order wins
                    // because each assignment overwrites PrimaryKey; VersionField and AutoIdField
                    // behave the same way.
                    if (propAtt.IsPk)
                        entityMap.PrimaryKey = fieldName;
                    Type propType = prop.PropertyType;

                    //判断属性是否为敏感属性、版本或自增
                    switch (propAtt.FieldType)
                    {
                        // The special kinds are checked against the declared type before the
                        // generic reduction below, so an int? property marked Version or Id is
                        // rejected with FormatException.
                        case FieldType.Encrypt:
                            //目前只能对字符串属性设置是否加密
                            if (!propType.Equals(typeof(string)))
                                throw new FormatException("实体[" + typeName + "]的属性[" + fieldName + "]必须为string类型才能自动数据库加解密");
                            else
                                
                                entityMap.NeedEncrypt = true;
                            break;
                        case FieldType.Version:
                            if (!propType.Equals(typeof(int)))
                                throw new FormatException("实体[" + typeName + "]的属性[" + fieldName + "]必须为int类型才能自动版本控制");
                            else
                                entityMap.VersionField = fieldName;
                            break;
                        case FieldType.Id:
                            if (propType.Equals(typeof(int)) || propType.Equals(typeof(long)))
                                entityMap.AutoIdField = fieldName;
                            else
                                throw new FormatException("实体[" + typeName + "]的属性[" + fieldName + "]必须为int或long类型才能自动获取Id");
                            break;
                        // An Enum property is treated as int before the table lookup, so the enum
                        // type, which is absent from mTpyeToDbType, still passes; its DbType
                        // becomes Int32 and PropertyType records int.
                        case FieldType.Enum:
                            //目前只对枚举类型做为int类型处理
                            propType = typeof(int);
                            break;
                    }

                    //如果是泛型类型,则泛型支持的类型才支持映射
                    if (propType.IsGenericType)
                        propType = propType.GetGenericArguments()[0];

                    //判断实体类属性类型是否支持映射
                    if (!mTpyeToDbType.ContainsKey(propType))
                        throw new FormatException("实体[" + typeName + "]的属性[" + fieldName + "]是不支持映射的数据类型:" + propType.Name);
                    // Any generic type has been reduced to its first type argument by this point,
                    // which covers Nullable<T>. For example, a property Age of type int? whose
                    // PropertyAttribute names column AGE yields a PropertyMap keyed "Age" with
                    // FieldName "AGE", DbType Int32 and PropertyType int.
                    var dbType = mTpyeToDbType[propType];


                    var propertyMap = new PropertyMap
                    {
                        FieldName = propAtt.FieldName,
                        FieldType = propAtt.FieldType,
                        DbType = dbType,
                        PropertyType = propType,
                        AutoConvert = propAtt.AutoConvert
                    };
                    // Delegates are made only for the accessors the property has, so a read-only
                    // property leaves Set unassigned; accessors are looked up on the entity type
                    // by the names get_X and set_X.
                    if (prop.CanRead)
                    {
                        MethodInfo mi = entityType.GetMethod(string.Format("get_{0}", fieldName));
                        propertyMap.Get = CreateGetFunction(mi, entityType);
                    }
                    if (prop.CanWrite)
                    {
                        MethodInfo mi = entityType.GetMethod(string.Format("set_{0}", fieldName));
                        propertyMap.Set = CreateSetAction(mi, entityType);
                    }
                    entityMap.PropertyMap.Add(fieldName, propertyMap);
                }
            }
            // If another thread cached a map for this name first, this call still returns its own
            // freshly built instance rather than the cached one.
            lock (mLockObj)
            {
                if (!mEntityMap.ContainsKey(typeName))
                    mEntityMap.Add(typeName, entityMap);
            }
            return entityMap;
        }

        /// <summary>
        /// 根据父实体类信息创建子实体映射类
        /// </summary>
        /// <param name="mainEM">父实体类信息</param>
        /// <param name="subtype">子实体类</param>
        /// <returns>EntityMap实体映射类实例</returns>
        /// <remarks>
        /// 使用制造动态方法替换反射,提高数据库读写效率
        /// </remarks>
        public static EntityMap GetEntityMap(EntityMap mainEM, Type subtype)
        {
            string subtypename = subtype.FullName;
            //同一个子实体类可以用于不同的父实体，缓存键里带上父实体
            string key = mainEM.TypeFullName + "/" + subtypename;
            if (mEntityMap.ContainsKey(key))
                return mEntityMap[key];
            // The child map inherits the parent's primary key name, table name and AutoConvert
            // without checking that the child has a property of that name.
            var subem = new EntityMap(subtypename) { PrimaryKey=mainEM.PrimaryKey,TableName=mainEM.TableName,AutoConvert=mainEM.AutoConvert};
            string subFieldName = null;
            MethodInfo mi = null;
            PropertyMap mem = null;
            // Only child properties whose names match a mapped parent property are carried over;
            // any other child property is skipped, not rejected.
            foreach (var subprop in subtype.GetProperties())
            {
                subFieldName = subprop.Name;
                if (mainEM.PropertyMap.ContainsKey(subFieldName))
                {
                    mem = mainEM.PropertyMap[subFieldName];
                    // The child type is reduced the same way the parent's was before comparing: a
                    // child int matches a parent int? (recorded as int), while long against int
                    // throws FormatException.
                    Type subpropType = (mem.FieldType == FieldType.Enum ? typeof(int) : subprop.PropertyType);
                    //父实体对泛型（可空）类型记录的是其参数类型
                    if (subpropType.IsGenericType)
                        subpropType = subpropType.GetGenericArguments()[0];
                    if (!subpropType.Equals(mem.PropertyType))
                        throw new FormatException("子实体" + subtypename + "的属性" + subFieldName + "跟父实体" + mainEM.TypeFullName + "数据类型不一致");
                    var submem = new PropertyMap
                    {
                        FieldName = mem.FieldName,
                        FieldType = mem.FieldType,
                        DbType = mem.DbType,
                        PropertyType = mem.PropertyType,
                        AutoConvert = mem.AutoConvert
                    };
                    // Version, auto-id and encryption settings are rebuilt from each copied
                    // FieldType, so the child gets them only when it has the same-named property.
                    switch (submem.FieldType)
                    {
                        case FieldType.Id:
                            subem.AutoIdField = subFieldName;
                            break;
                        case FieldType.Version:
                            subem.VersionField = subFieldName;
                            break;
                        case FieldType.Encrypt:
                            subem.NeedEncrypt = true;
                            break;
                    }
                    // Delegates are compiled against the child type's own accessors, so this map
                    // reads and writes instances of the child type.
                    if (subprop.CanRead)
                    {
                        mi = subtype.GetMethod(string.Format("get_{0}", subFieldName));
                        submem.Get = CreateGetFunction(mi, subtype);
                    }
                    if (subprop.CanWrite)
                    {
                        mi = subtype.GetMethod(string.Format("set_{0}", subFieldName));
                        submem.Set = CreateSetAction(mi, subtype);
                    }
                    subem.PropertyMap.Add(subFieldName, submem);
                }
            }
            lock (mLockObj)
            {
                if (!mEntityMap.ContainsKey(key))
                    mEntityMap.Add(key, subem);
            }
            return subem;
        }
        
        /// <summary>
        /// 根据类型信息获得某个类型对应的数据库字段类型
        /// </summary>
        /// <param name="objtype">类型信息</param>
        /// <returns>DbType数据库字段类型</returns>
        public static DbType GetDbType(Type objtype)
        {
            // Any generic type reduces to its first argument, so int? and List<int> both give
            // Int32; a type outside the table, such as float or an enum, gives DbType.String
            // rather than throwing.
            if (objtype.IsGenericType)
                objtype = objtype.GetGenericArguments()[0];
            if (mTpyeToDbType.ContainsKey(objtype))
                return mTpyeToDbType[objtype];
            else
                return DbType.String;
        }
    }
}
