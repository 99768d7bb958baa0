/*
 * Attributes whose display name, category and description are read from the Strings resources by
 * key, so property grids and similar consumers show text for the current UI culture. A key missing
 * from the resources is shown as-is.
 */
using System;
using System.ComponentModel;

namespace TELVIBEX.Resources.Localization
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string _resourceKey;

        public LocalizedDisplayNameAttribute(string resourceKey)
        {
            _resourceKey = resourceKey;
        }

        /// <summary>
        /// Looked up on every read rather than once in the constructor.
        /// </summary>
        public override string DisplayName =>
            Strings.ResourceManager.GetString(_resourceKey) ?? _resourceKey;
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class LocalizedCategoryAttribute : System.ComponentModel.CategoryAttribute
    {
        public LocalizedCategoryAttribute(string resourceKey) : base(resourceKey)
        {
        }

        /// <summary>
        /// The base class hands over here the key given to its constructor.
        /// </summary>
        protected override string GetLocalizedString(string value) =>
            Strings.ResourceManager.GetString(value) ?? value;
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _resourceKey;

        public LocalizedDescriptionAttribute(string resourceKey)
        {
            _resourceKey = resourceKey;
        }

        public override string Description =>
            Strings.ResourceManager.GetString(_resourceKey) ?? _resourceKey;
    }
}
