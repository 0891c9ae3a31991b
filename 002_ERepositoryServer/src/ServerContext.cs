/*
 * Resolves settings for each AIS type from the configured AIS definitions: it creates persistence
 * and authentication providers by type name and reads the thumbnail options. Each method looks up
 * the definition for the given type, treating null as an empty string, and falls back when the
 * lookup gives null: null for providers, and true, JPEG and true for the thumbnail settings.
 * Providers are created anew by reflection on every call, so no instance is cached or shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ERepositoryServer.Persistence;
using System.Web;
using VALVIVEX.Tools;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Activation;
using ERepositoryServer.Authentication;
using System.Security.Principal;

namespace ERepositoryServer
{
    internal static class ServerContext
    {
        internal static IWarehouse GetPersistor(string aisType)
        {
            ERepositoryServer.Configuration.AisDefinitionElement el = ERepositoryServer.Configuration.Defaults.Instance.AisDefinitions.GetSpecificAisDefinition(aisType ?? string.Empty);
            if (el != null)
            {
                // With throwOnError true, Type.GetType throws for a type name it cannot resolve
                // instead of returning null, and the cast throws if the type does not implement
                // IWarehouse.
                return (IWarehouse)Activator.CreateInstance(Type.GetType(el.PersistorType, true));
            }
            return null;
        }

        internal static IWarehouse[] GetAllConfiguredPersistors()
        {
            List<IWarehouse> retval = new List<IWarehouse>();
            // Records the types already created, so several definitions naming the same persistor
            // type yield one instance; for example, definitions using types A, A, B return two
            // warehouses, A then B, in configuration order.
            Dictionary<Type, bool> dict = new Dictionary<Type, bool>();

            foreach (ERepositoryServer.Configuration.AisDefinitionElement el in ERepositoryServer.Configuration.Defaults.Instance.AisDefinitions)
            {
                Type t = Type.GetType(el.PersistorType, true);
                if (!dict.ContainsKey(t))
                {
                    IWarehouse warehouse = (IWarehouse)Activator.CreateInstance(t);
                    retval.Add(warehouse);
                    dict.Add(t, true);
                }
            }
            return retval.ToArray();
        }

        internal static IAuthProvider GetAuthProvider(string aisType)
        {
            ERepositoryServer.Configuration.AisDefinitionElement el = ERepositoryServer.Configuration.Defaults.Instance.AisDefinitions.GetSpecificAisDefinition(aisType ?? string.Empty);
            if (el != null)
            {
                return (IAuthProvider)Activator.CreateInstance(Type.GetType(el.AuthProviderType, true));
            }
            return null;
        }

        internal static bool ShouldSaveThumbnails(string aisType)
        {
            ERepositoryServer.Configuration.AisDefinitionElement el = ERepositoryServer.Configuration.Defaults.Instance.AisDefinitions.GetSpecificAisDefinition(aisType ?? string.Empty);
            if (el == null)
                return true;
            return el.SaveThumbnails;
        }

        internal static ThumbnailFormat GetThumbnailFormat(string aisType)
        {
            ERepositoryServer.Configuration.AisDefinitionElement el = ERepositoryServer.Configuration.Defaults.Instance.AisDefinitions.GetSpecificAisDefinition(aisType ?? string.Empty);
            if (el == null)
                return ThumbnailFormat.JPEG;
            return el.ThumbnailFormat;
        }

        internal static bool GetParallelThumbnailCreation(string aisType)
        {
            ERepositoryServer.Configuration.AisDefinitionElement el = ERepositoryServer.Configuration.Defaults.Instance.AisDefinitions.GetSpecificAisDefinition(aisType ?? string.Empty);
            if (el == null)
                return true;
            return el.ParallelThumbnailCreation;
        }
    }
}
