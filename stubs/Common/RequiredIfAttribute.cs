// Stand-in for the CMS common library's conditional required check (QuaraNo.Common.Attributes).
using System;
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Common.Attributes
{
    // Required when the named other property of the same object equals the given value.
    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredIfAttribute : ValidationAttribute
    {
        public RequiredIfAttribute(string otherProperty, object value)
            : base("The {0} field is required.")
        {
            OtherProperty = otherProperty;
            Value = value;
        }

        public string OtherProperty { get; }

        public object Value { get; }

        public override bool RequiresValidationContext => true;

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var property = validationContext.ObjectType.GetProperty(OtherProperty)
                ?? throw new InvalidOperationException($"Unknown property {OtherProperty}");
            if (!Equals(property.GetValue(validationContext.ObjectInstance), Value))
            {
                return ValidationResult.Success;
            }

            if (value == null || (value is string text && string.IsNullOrWhiteSpace(text)))
            {
                string[] members = validationContext.MemberName != null ? new[] { validationContext.MemberName } : null;
                return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), members);
            }

            return ValidationResult.Success;
        }
    }
}
