/*
 * Deletes one vaccination record through a service object reached by late binding on
 * loadedExtractor, then reads the dynamic response to decide whether to reset the record's status
 * or mark it as failed. DeleteVaccination does the work, and the private static helpers below run
 * each member access, call, comparison and conversion through the C# runtime binder, with
 * ImmunizationExtractor as the binding context. The immunization passed in is changed in place
 * (Errore, InErrore, StatoImg), and the result comes either from ResetVaccinationStatus or is
 * false.
 */
namespace App.Vaccination.Export {
    using System;
    using System.Text;
    using System.Windows.Forms;
    using System.Runtime.Serialization.Json;
    using Beans;
    using MilleExtractor;
    using Newtonsoft.Json.Linq;
    using System.Net.Http;
    using RestSharp;
    using System.Collections.Generic;
    using System.Collections;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using Microsoft.CSharp.RuntimeBinder;
    using CSharpBinder = Microsoft.CSharp.RuntimeBinder.Binder;

    internal partial class ImmunizationExtractor : IExtractor {

        /// <summary>
        /// Returns true only through ResetVaccinationStatus; every other path, including a thrown
        /// call, ends in false.
        /// </summary>
        private bool DeleteVaccination(ImmunizationView immunization) {
            object response = null;

            try {
                // The service is read as a member of loadedExtractor, so a missing member fails
                // only at run time and lands in the catch below.
                object service = DynamicGetMember(loadedExtractor, StringResources.StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177463481));
                // The service call receives the current user's CodiceFiscale and the record Id,
                // both typed as string at the call site.
                response = DynamicInvokeMember(service, StringResources.StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177466071), ((IPdsUser)currentUser).CodiceFiscale, immunization.Id);
            }
            catch (Exception ex) {
                // On failure the record gets image index 2 of the form's image list, the same one
                // used for error responses further down.
                immunization.StatoImg = extractorForm.imageList1.Images[2];
                immunization.Errore = ex.Message;
                immunization.InErrore = true;
            }

            // After a caught exception response stays null, so both response checks are skipped
            // and the method returns false.
            object status = response == null ? null : DynamicGetMember(response, StringResources.StringDecoder.GetText(unchecked(-(-1690996967)) ^ 1691023091));
            // A non-null status member is not enough; a nested member of it must also equal the
            // expected text before the record is reset.
            if (DynamicNotNull(status) && DynamicEquals(DynamicGetMember(DynamicGetMember(response, StringResources.StringDecoder.GetText(~2011954514 ^ -2011929415)), StringResources.StringDecoder.GetText(-1377312812 << 6 ^ 2046269716)), StringResources.StringDecoder.GetText(-294024932 ^ -294019926))) {
                return ResetVaccinationStatus(immunization);
            }

            // This second check is reached only when the status check did not match.
            object messages = response == null ? null : DynamicGetMember(response, StringResources.StringDecoder.GetText(1211925939 ^ 1211951505));
            // Message handling runs only when the nested count-like member compares greater than
            // zero; a value that cannot be compared with an int throws here, outside the try.
            if (DynamicNotNull(messages) && DynamicGreaterThan(DynamicGetMember(DynamicGetMember(response, StringResources.StringDecoder.GetText(175299035 ^ 175289849)), StringResources.StringDecoder.GetText(-498347316 ^ -498352386)), 0)) {
                // Messages are enumerated by converting the member to IEnumerable at run time.
                foreach (object message in DynamicToEnumerable(DynamicGetMember(response, StringResources.StringDecoder.GetText(-447974863 << 3 ^ 711196074)))) {
                    // Each message's text is appended after a separator, so a record collects
                    // every message read before a match.
                    immunization.Errore = DynamicConcat(immunization.Errore + StringResources.StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177455029), DynamicGetMember(message, StringResources.StringDecoder.GetText(824046174 ^ 824024604)));
                    // A matching message code resets the status even though error text was already
                    // appended.
                    if (DynamicEquals(DynamicGetMember(message, StringResources.StringDecoder.GetText(unchecked(16505531 - 1481217963) ^ -1464697576)), StringResources.StringDecoder.GetText(-1603613251 << 3 ^ 55968124))) {
                        return ResetVaccinationStatus(immunization);
                    }
                }
                // Reached only when no message matched, so the record is flagged as failed.
                immunization.InErrore = true;
                immunization.StatoImg = extractorForm.imageList1.Images[2];
            }
            // Also reached when the response has neither a matching status nor any messages,
            // without flagging an error.
            return false;
        }

        /// <summary>
        /// Reads a named property or field of target at run time and returns it boxed.
        /// </summary>
        private static object DynamicGetMember(object target, string name) {
            var site = CallSite<Func<CallSite, object, object>>.Create(CSharpBinder.GetMember(CSharpBinderFlags.None, name, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Calls a named method with two string arguments bound by their compile-time type and
        /// returns its result as object.
        /// </summary>
        private static object DynamicInvokeMember(object target, string name, string first, string second) {
            var site = CallSite<Func<CallSite, object, string, string, object>>.Create(CSharpBinder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null) }));
            return site.Target(site, target, first, second);
        }

        /// <summary>
        /// Applies the language's truth test to a dynamic value, so a non-bool result that defines
        /// no such test throws.
        /// </summary>
        private static bool DynamicIsTrue(object value) {
            var site = CallSite<Func<CallSite, object, bool>>.Create(CSharpBinder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, value);
        }

        /// <summary>
        /// Compares against the null constant with dynamic !=, so a null value gives false.
        /// </summary>
        private static bool DynamicNotNull(object value) {
            var site = CallSite<Func<CallSite, object, object, object>>.Create(CSharpBinder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null) }));
            return DynamicIsTrue(site.Target(site, value, null));
        }

        /// <summary>
        /// Uses dynamic == with the right side bound as string; a null left side compares unequal
        /// to a non-null string.
        /// </summary>
        private static bool DynamicEquals(object left, string right) {
            var site = CallSite<Func<CallSite, object, string, object>>.Create(CSharpBinder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.Equal, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null) }));
            return DynamicIsTrue(site.Target(site, left, right));
        }

        /// <summary>
        /// Uses dynamic &gt; against an int constant and turns the result into bool.
        /// </summary>
        private static bool DynamicGreaterThan(object left, int right) {
            var site = CallSite<Func<CallSite, object, int, object>>.Create(CSharpBinder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.GreaterThan, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null) }));
            return DynamicIsTrue(site.Target(site, left, right));
        }

        /// <summary>
        /// Adds left and right as dynamic string concatenation, then converts the sum back to
        /// string.
        /// </summary>
        private static string DynamicConcat(string left, object right) {
            var addSite = CallSite<Func<CallSite, string, object, object>>.Create(CSharpBinder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.Add, typeof(ImmunizationExtractor), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            var convertSite = CallSite<Func<CallSite, object, string>>.Create(CSharpBinder.Convert(CSharpBinderFlags.None, typeof(string), typeof(ImmunizationExtractor)));
            return convertSite.Target(convertSite, addSite.Target(addSite, left, right));
        }

        /// <summary>
        /// Converts value to IEnumerable at run time; a non-enumerable value throws.
        /// </summary>
        private static IEnumerable DynamicToEnumerable(object value) {
            var site = CallSite<Func<CallSite, object, IEnumerable>>.Create(CSharpBinder.Convert(CSharpBinderFlags.None, typeof(IEnumerable), typeof(ImmunizationExtractor)));
            return site.Target(site, value);
        }
    }
}
