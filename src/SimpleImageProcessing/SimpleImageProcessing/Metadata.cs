/*
 * Stores one named group of settings as string keys mapped to arbitrary objects and reads them
 * back in typed form. Getters index the dictionary directly, so a missing key throws
 * KeyNotFoundException; the Try variants instead return false with a default for a missing or null
 * entry. Typed reads pass numeric values through Convert when MetaData.IsNumericType accepts their
 * type, and otherwise parse the value's ToString text under the current culture. SerializeToINI
 * writes the group as one INI section.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Common.SimpleImageProcessing
{
    public class MetaDataSecion
    {
        public string Name { get; set; }
        /// <summary>
        /// Keys use the default string comparer, so they are case-sensitive.
        /// </summary>
        Dictionary<string, object> values =new Dictionary<string, object>();
        public bool ContainsItem(string itemname)
        {
            return this.values.ContainsKey(itemname);
        }

        /// <summary>
        /// Adds a new key or replaces the value of an existing one; a null name throws
        /// ArgumentNullException.
        /// </summary>
        public void SetItem(string name, object value)
        {
            
            if (values.ContainsKey(name))
            {
                values[name] = value;
            }
            else
            {
                values.Add(name, value);
            }
        }
        /// <summary>
        /// Получить сохраненное значение
        /// </summary>
        public object GetItem(string name)
        {
            object val = values[name];         
            return val;
        }
        public string GetItemString(string name)
        {
            object val = values[name];
            // A stored null throws NullReferenceException here.
            return val.ToString();
        }
        /// <summary>
        /// Получить сохраненный параметр в виде bool значения
        /// </summary>
        public bool GetItemBool(string name)
        {
            // A boxed bool is returned as it is. Anything else must read as "True" or "False" in
            // any case, or bool.Parse throws FormatException.
            object val = values[name];
            if (Type.GetTypeCode(val.GetType()) == TypeCode.Boolean)
                return (bool)val;
            return bool.Parse(val.ToString());
        }
        /// <summary>
        /// Получить сохраненный параметр в виде Double значения
        /// </summary>
        public double GetItemDouble(string name)
        {
            object val = values[name];
            if (MetaData.IsNumericType(val.GetType()))
                return Convert.ToDouble(val);
            return double.Parse(val.ToString());
        }
        /// <summary>
        /// Получить сохраненный параметр в виде Int значения
        /// </summary>
        public int GetItemInt(string name)
        {
            object val = values[name];
            // Convert.ToInt32 rounds a fractional value to the nearest even integer (2.5 gives 2,
            // 3.5 gives 4) and throws OverflowException outside the int range. Text such as "2.5"
            // fails int.Parse with FormatException.
            if (MetaData.IsNumericType(val.GetType()))
                return Convert.ToInt32(val);
            return int.Parse(val.ToString());
        }



      
        /// <summary>
        /// Попробовать получить сохраненный параметр в виде Double значения
        /// </summary>
        public bool TryGetItemDouble(string name,out double result)
        {
            if (!ContainsItem(name) || values[name] == null)
            {
                result = 0;
                return false;
            }
            object val = values[name];
            if (MetaData.IsNumericType(val.GetType()))
            {
                result=Convert.ToDouble(val);
                return true;
            }
            // Text falls back to double.TryParse under the current culture, so whether "1,5"
            // parses depends on that culture.
            return double.TryParse(val.ToString(),out result);
        }
        /// <summary>
        /// Попробовать  получить сохраненный параметр в виде Int значения
        /// </summary>
        public bool TryGetItemInt(string name, out int result)
        {
            if (!ContainsItem(name) || values[name] == null)
            {
                result = 0;
                return false;
            }
            object val = values[name];
            if (MetaData.IsNumericType(val.GetType()))
            {
                // A numeric value outside the int range still throws OverflowException from
                // Convert.ToInt32 rather than returning false.
                result = Convert.ToInt32(val);
                return true;
            }
            return int.TryParse(val.ToString(), out result);
        }


        /// <summary>
        /// Succeeds for any non-null value and returns its ToString text.
        /// </summary>
        public bool TryGetItemString(string name, out string result)
        {
            if (!ContainsItem(name) || values[name] == null)
            {
                result = "";
                return false;
            }
            object val = values[name];          
                result = val.ToString();
                return true;           
        }
        /// <summary>
        /// Попробовать  получить сохраненный параметр в виде bool значения
        /// </summary>
        public bool TryGetItemBool(string name, out bool result)
        {
            if (!ContainsItem(name) || values[name] == null)
            {
                result = false;
                return false;
            }
            object val = values[name];
            if (Type.GetTypeCode(val.GetType()) == TypeCode.Boolean)
            {
                result = (bool)val;
                return true;
            }
            return bool.TryParse(val.ToString(), out result);
        }



        /// <summary>
        /// Writes "[Name]", then one key=value line per entry in dictionary enumeration order, then
        /// a blank line; each value is written as its ToString text.
        /// </summary>
        public string SerializeToINI()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]", Name));
            foreach(var keyvalue in values)
            {
                sb.AppendLine(string.Format("{0}={1}", keyvalue.Key, keyvalue.Value));
            }
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
