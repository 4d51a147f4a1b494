using System;
using System.Collections.Generic;
using System.Reflection;

namespace BrisaTec.Util {
    // Represents a change to a C# Setting object.
    // The supported changes are a subset of C#'s NotifyCollectionChangedEventArgs.
    // Setting changes are immutable, and not nested.
    public class SettingsChangedArgs : EventArgs {
        public readonly List<SettingChanged> Changes;

        public SettingsChangedArgs() : this(new List<SettingChanged>()) {
        }

        public SettingsChangedArgs(List<SettingChanged> changes) {
            // A null list becomes an empty one so Changes is never null.
            Changes = changes ?? new List<SettingChanged>();
        }
    }

    public class SettingChanged {
        // A dot-delimited path to the setting that was changed.
        // Nested properties are separated by dots.
        // Array and list indices are delimited with an open square bracket and close square bracket.
        // For example, a change to the second "Setting" within a FooBar object's list of FooBars would be "FooBars[1].Setting".
        // This is inspired by JQuery's dot-delimited CSS selectors.
        public readonly string Path;
        public readonly SettingChangedType ChangeType;
        public readonly List<object> OldItems;
        public readonly int OldStartingIndex;
        public readonly List<object> NewItems;
        public readonly int NewStartingIndex;
        private const BindingFlags FieldBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private SettingChanged() {}

        private SettingChanged(string path, SettingChangedType changeType, List<object> oldItems, int oldStartingIndex, List<object> newItems, int newStartingIndex) {
            Path = path;
            ChangeType = changeType;
            NewItems = newItems;
            NewStartingIndex = newStartingIndex;
            OldItems = oldItems;
            OldStartingIndex = oldStartingIndex;
        }

        // Single item change
        public static SettingChanged Set(string path, object oldItem, object newItem) {
            // Set stores no index; its target comes from the last path token alone.
            return new SettingChanged(path, SettingChangedType.Set, new List<object>(1) { oldItem }, -1, new List<object>(1) { newItem }, -1);
        }
        public static SettingChanged Add(string path, object item, int index) {
            return Add(path, new List<object>(1) { item }, index);
        }
        public static SettingChanged Move(string path, object item, int oldIndex, int newIndex) {
            return Move(path, new List<object>(1) { item }, oldIndex, newIndex);
        }
        public static SettingChanged Replace(string path, object newItem, int index, object oldItem) {
            return Replace(path, new List<object>(1) { oldItem }, index, new List<object>(1) { newItem });
        }
        public static SettingChanged Remove(string path, object item, int oldIndex) {
            return Remove(path, new List<object>(1) { item }, oldIndex);
        }

        // Multiple item change
        public static SettingChanged Add(string path, List<object> newItems, int index) {
            return new SettingChanged(path, SettingChangedType.Add, null, -1, newItems, index);
        }
        public static SettingChanged Move(string path, List<object> items, int oldIndex, int newIndex) {
            // Move shares one list as both old and new items.
            return new SettingChanged(path, SettingChangedType.Move, items, oldIndex, items, newIndex);
        }
        public static SettingChanged Replace(string path, List<object> oldItems, int index, List<object> newItems) {
            // Replace uses the same index for old and new items.
            return new SettingChanged(path, SettingChangedType.Replace, oldItems, index, newItems, index);
        }
        public static SettingChanged Remove(string path, List<object> items, int oldIndex) {
            return new SettingChanged(path, SettingChangedType.Remove, items, oldIndex, null, -1);
        }

        public static SettingChanged Reset(string path) {
            return new SettingChanged(path, SettingChangedType.Reset, null, -1, null, -1);
        }

        public static SettingChanged ChangePath(SettingChanged change, string newPath) {
            // Copies every value except the path, passing the same item lists rather than copies.
            return new SettingChanged(newPath, change.ChangeType, change.OldItems, change.OldStartingIndex, change.NewItems, change.NewStartingIndex);
        }

        public void Apply(ILog log, object obj) {
            if (!log.Verify(obj != null) || !log.Verify(Path != null)) {
                return;
            }
            object currentObj = obj;
            // Value-type fields walked on the way, with their owners and boxed copies, for Set to write back.
            var valueFields = new List<(object owner, FieldInfo field, object value)>();
            // We want to retrieve the object that will be patched
            // For add, we'll actually be retrieving all the way up an extra level when it's a list, because we need the list so we can add elements
            string[] tokens = Path.Split('.');
            // Retrieve all but the last path component if we're patching the last component with a Set.
            // If we're not setting the last path component, than we need to retrieve it to patch it.
            int parseTo = tokens.Length;
            // Set stops one token early so the last field can be written on its owner; every other
            // type walks the full path and acts on the resolved list itself.
            if (ChangeType == SettingChangedType.Set) {
                parseTo = tokens.Length - 1;
            }

            for (var pathTokenIndex = 0; pathTokenIndex < parseTo; ++pathTokenIndex) {
                FieldInfo fieldInfo;
                int listIndex;
                string error = TryParseToken(currentObj, tokens, pathTokenIndex, out fieldInfo, out listIndex);
                if (error != null) {
                    log.LogWarning($"Failed to apply {Path} to {obj}. {error}");
                    return;
                }

                // Value-type fields come back boxed, so later writes go to that boxed copy: it is
                // noted with its owner so a Set can write it back.
                object owner = currentObj;
                currentObj = fieldInfo.GetValue(currentObj);
                if (fieldInfo.FieldType.IsValueType) {
                    valueFields.Add((owner, fieldInfo, currentObj));
                }
                if (currentObj == null) {
                    // Names the path before the failing token plus the field that held null.
                    log.LogWarning($"Failed to apply {Path} to {obj}. {PathTokensUpToIndex(tokens, pathTokenIndex - 1)}.{fieldInfo.Name} is null.");
                    return;
                }
                if (listIndex >= 0)
                {
                    error = TryGetIndex(currentObj, tokens, pathTokenIndex, listIndex, out currentObj);
                    if (error != null) {
                        log.LogWarning($"Failed to apply {Path} to {obj}. {error}");
                        return;
                    }

                    if (currentObj == null) {
                        log.LogWarning($"Failed to apply {Path} to {obj}. {PathTokensUpToIndex(tokens, pathTokenIndex)} is null.");
                        return;
                    }
                }
            }

            // Reached when the loop ran zero times and the root object is used directly.
            if (currentObj == null) {
                log.LogWarning($"Failed to apply {Path} to {obj}. {PathTokensUpToIndex(tokens, tokens.Length - 1)} is null.");
                return;
            }

            switch (ChangeType) {
            case SettingChangedType.Add: {
                var listInterface = Reflection.HasGenericInterface(currentObj.GetType(), typeof(IList<>));
                if (listInterface != null) {
                    var addMethod = listInterface.GetMethod("Insert", BindingFlags.Instance | BindingFlags.Public);
                    if (addMethod != null) {
                        for (int i = 0; i < NewItems.Count; ++i) {
                            // Inserts one after another at consecutive indices, so the items keep
                            // their order starting at NewStartingIndex.
                            addMethod.Invoke(currentObj, new[] { NewStartingIndex + i, NewItems[i] });
                        }
                    }
                }
                else {
                    // Objects that are not generic lists, including arrays, cannot take an Add.
                    log.LogWarning($"Failed to apply Add {Path} to {obj}. Unhandled list type: {currentObj.GetType()}");
                }
                break;
            }
            case SettingChangedType.Remove: {
                var listInterface = Reflection.HasGenericInterface(currentObj.GetType(), typeof(IList<>));
                if (listInterface != null) {
                    var removeMethod = listInterface.GetMethod("RemoveAt", BindingFlags.Instance | BindingFlags.Public);
                    if (removeMethod != null) {
                        // Removes at the same index OldItems.Count times, because each removal
                        // shifts the following items down into that slot.
                        object[] indexObject = { OldStartingIndex };
                        for (var i = 0; i < OldItems.Count; ++i) {
                            removeMethod.Invoke(currentObj, indexObject);
                        }
                    }
                }
                else {
                    // This message says Add although it reports a failed Remove.
                    log.LogWarning($"Failed to apply Add {Path} to {obj}. Unhandled list type: {currentObj.GetType()}");
                }
                break;
            }
            case SettingChangedType.Set: {
                // We need to retrieve the last field
                FieldInfo fieldInfo;
                int listIndex;
                // Parses the final token against the owner found by the loop.
                string error = TryParseToken(currentObj, tokens, tokens.Length - 1, out fieldInfo, out listIndex);
                if (error != null)
                {
                    log.LogWarning($"Failed to apply {Path} to {obj}. {error}");
                    return;
                }

                // We already have the object we want, <obj>.<tokens[0]>....<tokens[tokens.Length-2]>, in currentObj
                // We now need it to be <obj>.<tokens[0]>...<tokens[tokens.Length-1]
                // If this is a list, currentObj will become <obj>.<tokens[0]>...<tokens[tokens.Length-1]>[listIndex], because we need to be able to Set the result.
                // This is because C# will return copies of arbitrary types, but will return references to lists.
                // Because NewItems[0] gets populated with a copy of the actual value rather than a reference (if it's a non-primitive type), we need to modify the referenced value.
                if (listIndex >= 0)
                {
                    currentObj = fieldInfo.GetValue(currentObj);
                    if (currentObj == null) {
                        log.LogWarning($"Failed to apply {Path} to {obj}. {PathTokensUpToIndex(tokens, parseTo-1)}.{fieldInfo.Name} is null.");
                        return;
                    }

                    var listInterface = Reflection.HasGenericInterface(currentObj.GetType(), typeof(IList<>));
                    if (listInterface != null) {
                        var setter = listInterface.GetMethod("set_Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

                        // Converts the stored value to the list's element type before writing it.
                        var convertedNewValue = Lexical.Cast(listInterface.GenericTypeArguments[0], NewItems[0]);

                        if (setter != null) {
                            try {
                                setter.Invoke(currentObj, new[] {listIndex, convertedNewValue});
                            } catch (TargetInvocationException e) when (e.InnerException is ArgumentOutOfRangeException || e.InnerException is IndexOutOfRangeException) {
                                log.LogWarning("IndexOutOfRangeException in setting " + Path + ".");
                            }
                        }
                    } else if (currentObj is Array array) {
                        var convertedNewValue = Lexical.Cast(array.GetType().GetElementType(), NewItems[0]);
                        // Arrays are handled after generic lists, and no exception is caught
                        // around this write.
                        array.SetValue(convertedNewValue, listIndex);
                    } else {
                        log.LogWarning($"Failed to set {Path}. Unhandled type {currentObj.GetType()}");
                        return;
                    }
                }
                else {
                    // Without an index, the field itself is overwritten on its owner.
                    var convertedNewValue = Lexical.Cast(fieldInfo.FieldType, NewItems[0]);
                    fieldInfo.SetValue(currentObj, convertedNewValue);
                }
                // Writes the boxed structs walked through back into their owners, innermost first.
                for (int i = valueFields.Count - 1; i >= 0; --i) {
                    valueFields[i].field.SetValue(valueFields[i].owner, valueFields[i].value);
                }
                break;
            }
            default:
                log.LogWarning($"Failed to apply {Path} to {obj}. Unhandled change type: {ChangeType}");
                break;
            }
        }

        /// <summary>
        /// Returns an error message, or null on success; subitem stays null on any failure.
        /// </summary>
        private string TryGetIndex(object currentObj, string[] pathTokens, int pathTokenIndex, int listIndex, out object subitem) {
            subitem = null;
            var listInterface = Reflection.HasGenericInterface(currentObj.GetType(), typeof(IList<>));
            if (listInterface != null) {
                var getter = listInterface.GetMethod("get_Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
                if (getter != null) {
                    try {
                        subitem = getter.Invoke(currentObj, new object[] {listIndex});
                    } catch (TargetInvocationException e) when (e.InnerException is ArgumentOutOfRangeException || e.InnerException is IndexOutOfRangeException) {
                        return "IndexOutOfRangeException in getting " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                    }
                }
            } else if (currentObj is Array array) {
                subitem = array.GetValue(listIndex);
            } else {
                // The token had an index but its field holds neither a generic list nor an array.
                return "Failed to apply square bracket operator on " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
            }

            return null;
        }

		// Finds the field info corresponding to the specified token
		// returns an error message, or null on success
        private string TryParseToken(object currentObj, string[] pathTokens, int pathTokenIndex, out FieldInfo fieldInfo, out int listIndex) {
            fieldInfo = null;
            // If we're doing a set, then we need to find the actual field.
            // It's only in more deeply nested cases can we avoid including the next-to-last token.
            string currToken = pathTokens[pathTokenIndex];
            // Only the first bracket pair is read, so "A[1]" gives field A with index 1; text
            // after the close bracket is ignored.
            var bracket = currToken.IndexOf('[');
            // -1 marks a token with no index.
            listIndex = -1;
            if (bracket >= 0) {
                var closeBracket = currToken.IndexOf(']', bracket);
                if (closeBracket >= 0) {
                    var indexString = currToken.Substring(bracket + 1, closeBracket - bracket - 1);
                    if (int.TryParse(indexString, out listIndex)) {
                        currToken = currToken.Substring(0, bracket);
                    } else {
                        return "Failed to parse list index " + indexString + " as integer. Parsed up to " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                    }
                } else {
                    return "Failed to find close square bracket in " + currToken + ". Parsed up to " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                }
            }

            // Looks up instance fields, public or not, on the runtime type; properties are never
            // matched.
            fieldInfo = currentObj.GetType().GetField(currToken, FieldBindingFlags);
            if (fieldInfo == null) {
                return "Failed to find field " + currToken + ". Parsed up to " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
            }

            return null;
        }

        private static string PathTokensUpToIndex(string[] pathTokens, int index) {
            var sb = new System.Text.StringBuilder();
            // Joins tokens before index, excluding the token at index; an index of 0 or less gives
            // an empty string.
            for (int i = 0; i < index; ++i) {
                if (i > 0) {
                    sb.Append('.');
                }
                sb.Append(pathTokens[i]);
            }
            return sb.ToString();
        }
    }
}
