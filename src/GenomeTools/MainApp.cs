/*
 * Runs the command-line tool: it parses the arguments, hands the API key and URL to
 * AlphaGenomeHelper, and runs the "predict" or "metadata" action. Predict turns the ontology,
 * output type, strand and variant arguments into request values, with defaults where they are
 * missing. Each action prints its result or its error as indented JSON on the console.
 */
using BioSupport.AlphaGenome;
using GenomeTools;
using Google.Telvino.Gdmscience.Alphagenome.V1Main;
using Google.Protobuf.Reflection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;



namespace GenomeTools
{
    class MainApp
    {
        public static class EnumHelper
        {
            /// <summary>
            /// Lists each public enum member with a name; with useMemberName false the name comes
            /// from a Description attribute, then from protobuf's OriginalName, then from the
            /// member name.
            /// </summary>
            public static List<Tuple<T, string>> EnumToStringList<T>(bool useMemberName = true) where T : Enum
            {
                Type enumType = typeof(T);
                var list = new List<Tuple<T, string>>();

                foreach (FieldInfo field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // Enum members are public static fields, so reading one with a null target
                    // yields its value.
                    T enumValue = (T)field.GetValue(null)!;
                    string displayName = "";
                    if (useMemberName == false)
                    {
                        displayName = field.GetCustomAttribute<DescriptionAttribute>()?.Description;
                        if(displayName == null)
                        {
                            displayName = field.GetCustomAttribute<OriginalNameAttribute>()?.Name;
                        }
                        if (displayName == null)
                        {
                            displayName = field.Name; // fallback to field Name
                        }
                    }
                    else
                    {
                        displayName = field.Name;
                    }
                            
                    list.Add(Tuple.Create(enumValue, displayName));
                }

                return list;
            }
        }

        //"-action=metadata"
        //"-action=predict", "-api=abc",
        //"-position=9595845", "-ontologies=UBERON:955", "-outputtype=RnaSeq",
        //"-variant=chr9:130611559:G:A"
        static void Main(string[] args)
        {
            CommandLineArguments clargs = new CommandLineArguments(args);
            var verbose = clargs.HasFlag("verbose");

            string action = clargs.GetValue("action");
            string apiKey = clargs.GetValue("api");
            string url = clargs.GetValue("url");
            AlphaGenomeHelper.APIKEY = apiKey ?? "";
            AlphaGenomeHelper.AlphaGenomeUrl = url ?? "";

            if(action != null)
            {
                if(string.Compare(action, "predict", true) == 0)
                {
                    string position = clargs.GetValue("position");
                    string ontos = clargs.GetValue("ontologies");
                    string outputtype = clargs.GetValue("outputtype");
                    string strand = clargs.GetValue("strand");
                    string clargVariant = clargs.GetValue("variant");

                    List<OntologyTerm> ontologies = new List<OntologyTerm>();
                    if (ontos != null)
                    {
                        // Each comma-separated term must look like "UBERON:955": the text before
                        // the first colon names the type and the rest must be an integer id,
                        // otherwise the term is skipped.
                        foreach (string onto in ontos.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int d = onto.IndexOf(':');
                            int _id;
                            if (d > 0 && int.TryParse(onto.Substring(d+1).Trim(), out _id))
                            {
                                string type = onto.Substring(0,d).Trim();
                                OntologyType ontotype = OntologyType.Unspecified;
                                // The type is matched, ignoring case, against member names only,
                                // so "UBERON" finds OntologyType.Uberon and an unknown type stays
                                // Unspecified.
                                foreach( Tuple<OntologyType,string> item in  MainApp.EnumHelper.EnumToStringList<OntologyType>())
                                {
                                    if(string.Compare(type, item.Item2, true) == 0)
                                    {
                                        ontotype = item.Item1;
                                        break;
                                    }
                                }
                                OntologyTerm ontology = new OntologyTerm() { Id = _id, OntologyType = ontotype};
                                ontologies.Add(ontology);
                            }
                        }
                    }
                    else
                    {
                        // With no ontologies argument, the request uses the single term Uberon
                        // 955.
                        ontologies.Add(new OntologyTerm() { Id = 955, OntologyType = OntologyType.Uberon });
                    }

                    // RnaSeq is both the default and the result when the name matches no
                    // OutputType member.
                    OutputType outputType = OutputType.RnaSeq;
                    if (string.IsNullOrEmpty(outputtype) == false)
                    {
                        foreach (Tuple<OutputType, string> item in MainApp.EnumHelper.EnumToStringList<OutputType>())
                        {
                            if (string.Compare(outputtype, item.Item2, true) == 0)
                            {
                                outputType = item.Item1;
                                break;
                            }
                        }
                    }


                    string _position = position ?? "";
                    string _strand = ".";
                    if(strand != null)
                    {
                        _strand = strand;
                    }

                    Console.OutputEncoding = Encoding.UTF8;
                    string? error;

                    Variant? variant = null;
                    if (string.IsNullOrEmpty(clargVariant) == false)
                    {
                        // "chr9:130611559:G:A" gives chromosome chr9, position 130611559,
                        // reference G and alternate A; tokens past the fourth are ignored and
                        // fewer than four leave no variant.
                        string[] clargVariantTokens = clargVariant.Split(new char[] { ':' });
                        if (clargVariantTokens.Length >= 4)
                        {
                            variant = new Variant()
                            {
                                Chromosome = clargVariantTokens[0],
                                Position = long.Parse(clargVariantTokens[1]),
                                ReferenceBases = clargVariantTokens[2].Trim(),
                                AlternateBases = clargVariantTokens[3].Trim()
                            };

                        }
                    }

                    // Junction tracks are always requested here, so junction outputs also appear
                    // as tracks.
                    BioVariantTracks tracks = AlphaGenomeHelper.Predict(outputType, ontologies.ToArray(), _position, out error, _strand, variant: variant, calculateJunctions: true);
                    if(tracks == null)
                    {
                        // A failed prediction still prints a JSON object, which then carries only
                        // Error.
                        tracks = new BioVariantTracks() { Error = error };
                    }

                    // Null members such as AltTracks are left out, and the non-public RefOutput
                    // and AltOutput are not written.
                    string re = JsonConvert.SerializeObject(tracks, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    });
                    Console.WriteLine(re);
                }
                // Both action checks run one after the other, so an action that matches neither
                // prints nothing.
                if(string.Compare(action, "metadata", true) == 0)
                {
                    BioMetaDataResponse result = new BioMetaDataResponse();
                    string error;
                    // Metadata is always requested for homo sapiens, and a non-empty error takes
                    // the place of the list.
                    List<OutputMetadata> outputDatas =  AlphaGenomeHelper.GetMetadata(out error, true);

                    if(string.IsNullOrEmpty (error) == false)
                    {
                        result.Error = error;
                    }
                    else
                    {
                        result.Metadata = outputDatas;
                    }
                    string mj = JsonConvert.SerializeObject(result, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    });

                    Console.WriteLine(mj);

                }
            }
        }
    }
}
