using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using System.Linq.Expressions;
using System.Net.Http;
namespace App.Vaccination.Export { internal partial class ImmunizationExtractor : IExtractor { static bool ResetVaccinationStatus(ImmunizationView immunization) { immunization.StatoVaccino = enStati.Eliminato; immunization.DaInviare = false; immunization.InErrore = false; immunization.Errore = ""; immunization.Stato = immunization.StatoVaccino.ToString(); return true; } } }
