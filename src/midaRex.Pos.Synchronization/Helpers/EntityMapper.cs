/*
 * Maps NHibernate entities to and from the main server's JSON by reflection. Upsert finds an
 * entity by the JSON id or takes a given one, creates and saves it when it is absent, and fills it
 * in two passes: scalars and references first, then collections, whose child items are upserted
 * with the entity as owner after it is saved. ToJson works the other way for outgoing data,
 * writing scalars and reference ids. Fill, SyncCollection and Set use one reflection rule: every
 * indexer-free property except Id, reached through private setters or backing fields when needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;

namespace midaRex.Pos.Synchronization.Helpers
{
	// Copies the main server's JSON (camelCase property names, "<reference>Id" for references) onto the mapped entities.
	internal static class EntityMapper
	{
		private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// A given existing entity takes precedence over the id lookup, which lets a singleton be
		/// updated. A new entity without a JSON id gets a generated id on save, and one with an id
		/// is saved under it. In both branches the scalar pass runs before any save, and
		/// collections are filled only afterwards.
		/// </summary>
		public static object Upsert(ISession session, Type type, JObject json, object owner = null, object existing = null)
		{
			var id = json["id"]?.ToObject<Guid>();
			var entity = existing ?? (id == null ? null : session.Get(type, id.Value));
			if (entity != null)
			{
				Fill(session, entity, json, owner, false);
			}
			else
			{
				entity = Activator.CreateInstance(type, true);
				Fill(session, entity, json, owner, false);
				if (id == null)
					session.Save(entity);
				else
					session.Save(entity, id.Value);
			}
			Fill(session, entity, json, owner, true);
			return entity;
		}

		public static JObject ToJson(object entity)
		{
			// NHibernateUtil.GetClass gives the real class behind a proxy, so reflection sees the
			// mapped properties.
			var type = NHibernateUtil.GetClass(entity);
			var json = new JObject { ["type"] = type.Name };
			foreach (var property in type.GetProperties().Where(p => p.GetIndexParameters().Length == 0))
			{
				var value = property.GetValue(entity);
				// The name is camelCased by lowering its first letter, so LastExchangeDate becomes
				// lastExchangeDate.
				var name = char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
				var valueType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
				if (value == null)
					continue;
				// Strings and value types are written as values, with enums written by name.
				// Single objects with an Id become name plus Id holding that id. Nulls,
				// collections and objects without an Id are skipped.
				if (value is string || valueType.IsValueType)
					json[name] = valueType.IsEnum ? new JValue(value.ToString()) : JToken.FromObject(value);
				else if (!(value is IEnumerable) && value.GetType().GetProperty("Id") is PropertyInfo id)
					json[name + "Id"] = JToken.FromObject(id.GetValue(value));
			}
			return json;
		}

		private static void Fill(ISession session, object entity, JObject json, object owner, bool collections)
		{
			foreach (var property in NHibernateUtil.GetClass(entity).GetProperties(Flags).Where(p => p.GetIndexParameters().Length == 0 && p.Name != "Id"))
			{
				var propertyType = property.PropertyType;
				// elementType is T when the property type is or implements ICollection<T>,
				// otherwise null; the collections flag chooses which of the two groups this pass
				// handles.
				var elementType = propertyType == typeof(string) ? null : propertyType.GetInterfaces().Append(propertyType)
					.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>))?.GetGenericArguments()[0];
				if (collections != (elementType != null))
					continue;
				if (elementType != null)
				{
					// A collection is synced only when the JSON holds an array under the property
					// name and the element type is a mapped entity; otherwise it is left
					// untouched.
					if (Find(json, property.Name) is JArray items && IsEntity(session, elementType))
						SyncCollection(session, entity, property.GetValue(entity), elementType, items);
					continue;
				}
				// A property whose type accepts the owner is set to the owner whatever the JSON
				// says, which links a child to its parent.
				if (owner != null && propertyType.IsInstanceOfType(owner))
				{
					Set(entity, property, owner);
				}
				else if (IsEntity(session, propertyType))
				{
					// References are read from name plus Id. An absent key leaves the property as
					// it is, a JSON null clears it, and a Guid sets a proxy from session.Load
					// without a database fetch.
					var reference = Find(json, property.Name + "Id");
					if (reference != null)
						Set(entity, property, reference.Type == JTokenType.Null ? null : session.Load(propertyType, reference.ToObject<Guid>()));
				}
				else if (Find(json, property.Name) is JToken token)
				{
					// A string property given a JSON object or array stores its compact text; any
					// other token is converted to the property type.
					Set(entity, property, propertyType == typeof(string) && token is JContainer
						? token.ToString(Formatting.None)
						: token.ToObject(propertyType));
				}
			}
		}

		/// <summary>
		/// Makes the collection match the array. Each item is upserted with the owner and added if
		/// missing, and every element not in the array is removed and deleted from the session.
		/// Example: collection {A, B} with JSON [B, C] upserts B and C, adds C, and removes and
		/// deletes A. A null collection is skipped. The calls go through ICollection&lt;T&gt; by
		/// reflection because T is known only at runtime.
		/// </summary>
		private static void SyncCollection(ISession session, object owner, object collection, Type elementType, JArray items)
		{
			if (collection == null)
				return;
			var collectionType = typeof(ICollection<>).MakeGenericType(elementType);
			var kept = new HashSet<object>();
			foreach (var item in items.OfType<JObject>())
			{
				var child = Upsert(session, elementType, item, owner);
				kept.Add(child);
				if (!(bool)collectionType.GetMethod("Contains").Invoke(collection, new[] { child }))
					collectionType.GetMethod("Add").Invoke(collection, new[] { child });
			}
			foreach (var removed in ((IEnumerable)collection).Cast<object>().Where(c => !kept.Contains(c)).ToList())
			{
				collectionType.GetMethod("Remove").Invoke(collection, new[] { removed });
				session.Delete(removed);
			}
		}

		/// <summary>
		/// A type counts as a mapped entity when the session factory has class metadata for it.
		/// </summary>
		private static bool IsEntity(ISession session, Type type)
		{
			return !type.IsValueType && type != typeof(string) && session.SessionFactory.GetClassMetadata(type) != null;
		}

		/// <summary>
		/// The case-insensitive lookup lets camelCase JSON keys match PascalCase property names.
		/// </summary>
		private static JToken Find(JObject json, string name)
		{
			return json.GetValue(name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Looks the property up on its declaring type so that a private setter can be found. For a
		/// get-only auto-property it writes the auto-property backing field, and it does nothing
		/// when neither exists.
		/// </summary>
		private static void Set(object entity, PropertyInfo property, object value)
		{
			var declared = property.DeclaringType.GetProperty(property.Name, Flags);
			var setter = declared?.GetSetMethod(true);
			if (setter != null)
				setter.Invoke(entity, new[] { value });
			else
				property.DeclaringType.GetField($"<{property.Name}>k__BackingField", Flags)?.SetValue(entity, value);
		}
	}
}
