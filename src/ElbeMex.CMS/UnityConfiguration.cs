/*
 * Builds the card-management service's object graph in a Unity container. Several implementations
 * of the same interface are registered under their own class names. Each handler's
 * InjectionConstructor then chooses, by name, which request validator, service provider and
 * service-provider validator it receives. Every other constructor argument is resolved by type
 * from the unnamed registrations further down. Helpers and factories get Unity's default transient
 * lifetime, while the CMS, crypto, PC/SC, platform, SP35 and Magicard types are kept as one
 * instance per container. RegisterTypes only records mappings, so it must run before any handler
 * is resolved.
 */
using ExternalServices;
using ExternalServices.Adapters;
using ExternalServices.Adapters.Magicard;
using ExternalServices.Adapters.Platform;
using ExternalServices.Adapters.SP35;
using ExternalServices.Adapters.WinSCard;
using ExternalServices.CMS;
using ExternalServices.PlatformServices;
using CrossCutter;
using ElbeMex.CMS.Handlers;
using ElbeMex.CMS.RequestValidation;
using ElbeMex.CMS.ServiceProvider;
using ElbeMex.CMS.ServiceProviderValidation;
using Unity;
using Unity.Lifetime;
using Unity.Injection;


namespace ElbeMex.CMS
{
    /// <summary>
    /// Holds the container setup; a caller creates it and calls RegisterTypes on the container that
    /// will later resolve handlers.
    /// </summary>
    public class UnityConfiguration
    {
        /// <summary>
        /// Registering the same type and name a second time replaces the earlier mapping in Unity,
        /// so calling this twice on one container leaves the same end state rather than duplicates.
        /// </summary>
        public void RegisterTypes(UnityContainer container)
        {
            #region Shared Types

            // Each service provider is registered under a name made by nameof of its own class.
            // The ResolvedParameter names below are built the same way, so renaming a class keeps
            // both sides in step. No unnamed IBaseServiceProvider mapping is registered here, so
            // only name-based resolution finds these.
            container.RegisterType<IBaseServiceProvider, RaAndBlankServiceProvider>(nameof(RaAndBlankServiceProvider));
            container.RegisterType<IBaseServiceProvider, RaAndUnknownSubjectServiceProvider>(nameof(RaAndUnknownSubjectServiceProvider));
            container.RegisterType<IBaseServiceProvider, RaAndSubjectServiceProvider>(nameof(RaAndSubjectServiceProvider));
            container.RegisterType<IBaseServiceProvider, SubjectServiceProvider>(nameof(SubjectServiceProvider));
            container.RegisterType<IBaseServiceProvider, UnknownSubjectServiceProvider>(nameof(UnknownSubjectServiceProvider));

            // One request validator per operation, each under its own class name; handlers below
            // pick theirs by that name. The serial-number operation has no request validator here,
            // and its handler takes none.
            container.RegisterType<IBaseRequestValidator, IssueRequestValidator>(nameof(IssueRequestValidator));
            container.RegisterType<IBaseRequestValidator, IssueAndPrintRequestValidator>(nameof(IssueAndPrintRequestValidator));
            container.RegisterType<IBaseRequestValidator, PrintOnlyRequestValidator>(nameof(PrintOnlyRequestValidator));
            container.RegisterType<IBaseRequestValidator, GetSubjectSmartcardDetailsRequestValidator>(nameof(GetSubjectSmartcardDetailsRequestValidator));
            container.RegisterType<IBaseRequestValidator, ManageCardRequestValidator>(nameof(ManageCardRequestValidator));
            container.RegisterType<IBaseRequestValidator, CancelRequestValidator>(nameof(CancelRequestValidator));
            container.RegisterType<IBaseRequestValidator, SelfServiceVerifyPinRequestValidator>(nameof(SelfServiceVerifyPinRequestValidator));
            container.RegisterType<IBaseRequestValidator, SelfServiceUnlockRequestValidator>(nameof(SelfServiceUnlockRequestValidator));
            container.RegisterType<IBaseRequestValidator, RaUnlockRequestValidator>(nameof(RaUnlockRequestValidator));
            container.RegisterType<IBaseRequestValidator, RaChangePinRequestValidator>(nameof(RaChangePinRequestValidator));
            container.RegisterType<IBaseRequestValidator, SelfChangePinRequestValidator>(nameof(SelfChangePinRequestValidator));
            container.RegisterType<IBaseRequestValidator, RepairRequestValidator>(nameof(RepairRequestValidator));
            container.RegisterType<IBaseRequestValidator, RaRenewRequestValidator>(nameof(RaRenewRequestValidator));
            container.RegisterType<IBaseRequestValidator, SelfRenewRequestValidator>(nameof(SelfRenewRequestValidator));

            // Service-provider validators can be shared between handlers. For example,
            // RaAndSubjectForCertOpsServiceProviderValidator is injected into the cancel, repair,
            // RA-renew and validate-for-RA-renew handlers. RaAndBlankServiceProviderValidator
            // serves both issue handlers.
            container.RegisterType<IBaseServiceProviderValidator, RaAndBlankServiceProviderValidator>(nameof(RaAndBlankServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, RaAndSubjectServiceProviderValidator>(nameof(RaAndSubjectServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, RaAndSubjectForCertOpsServiceProviderValidator>(nameof(RaAndSubjectForCertOpsServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, GetSubjectSmartcardDetailsServiceProviderValidator>(nameof(GetSubjectSmartcardDetailsServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, ManageCardServiceProviderValidator>(nameof(ManageCardServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, SelfServiceUnlockServiceProviderValidator>(nameof(SelfServiceUnlockServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, SelfServiceGetSerialNumberServiceProviderValidator>(nameof(SelfServiceGetSerialNumberServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, SelfServiceVerifyPinServiceProviderValidator>(nameof(SelfServiceVerifyPinServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, SubjectServiceProviderValidator>(nameof(SubjectServiceProviderValidator));
            container.RegisterType<IBaseServiceProviderValidator, SelfRenewServiceProviderValidator>(nameof(SelfRenewServiceProviderValidator));

            // InjectionConstructor makes Unity use the constructor whose parameter types match
            // this list in this order. A count or order mismatch fails when IssueHandler is
            // resolved, not here. ResolvedParameter entries resolve a named registration, and
            // typeof entries resolve the unnamed mapping of that interface. Issuing uses the
            // RA-and-blank provider and validator.
            container.RegisterType<IssueHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(IssueRequestValidator)),
                                                                          new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndBlankServiceProvider)),
                                                                          new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndBlankServiceProviderValidator)),
                                                                          typeof(ICardServiceProviderFactory),
                                                                          typeof(IIssuanceHandlerHelper),
                                                                          typeof(IPlatformService),
                                                                          typeof(ICmsService)));
            // Same named trio as IssueHandler, plus IPrintingHandlerHelper placed before
            // IIssuanceHandlerHelper. The list must follow that constructor's own parameter order.
            container.RegisterType<IssueAndPrintHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(IssueAndPrintRequestValidator)),
                                                                                  new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndBlankServiceProvider)),
                                                                                  new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndBlankServiceProviderValidator)),
                                                                                  typeof(ICardServiceProviderFactory),
                                                                                  typeof(IPrintingHandlerHelper),
                                                                                  typeof(IIssuanceHandlerHelper),
                                                                                  typeof(IPlatformService),
                                                                                  typeof(ICmsService)));
            // Print-only takes a request validator but no service provider or service-provider
            // validator. Here ICmsService comes second, ahead of the printing helper and platform
            // service.
            container.RegisterType<PrintOnlyHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(PrintOnlyRequestValidator)),
                                                                              typeof(ICmsService),
                                                                              typeof(IPrintingHandlerHelper),
                                                                              typeof(IPlatformService)));
            // Reads card details through the RA-and-unknown-subject provider, paired with its own
            // service-provider validator. It takes no ICmsService.
            container.RegisterType<GetSubjectSmartcardDetailsHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(GetSubjectSmartcardDetailsRequestValidator)),
                                                                                               new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndUnknownSubjectServiceProvider)),
                                                                                               new ResolvedParameter<IBaseServiceProviderValidator>(nameof(GetSubjectSmartcardDetailsServiceProviderValidator)),
                                                                                               typeof(IPlatformService),
                                                                                               typeof(ICardServiceProviderFactory)));
            // Three registrations share this statement run: ManageCard, Cancel, which starts at
            // the end of the ManageCard call, and SelfServiceVerifyPin, which starts at the end of
            // the Cancel call. ManageCard uses the RA-and-unknown-subject provider. Cancel uses
            // RaAndSubjectServiceProvider with the cert-ops validator. Verify-PIN uses
            // SubjectServiceProvider and takes no ICmsService.
            container.RegisterType<ManageCardHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(ManageCardRequestValidator)),
                                                                               new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndUnknownSubjectServiceProvider)),
                                                                               new ResolvedParameter<IBaseServiceProviderValidator>(nameof(ManageCardServiceProviderValidator)),
                                                                               typeof(ICardServiceProviderFactory),
                                                                               typeof(ICmsService),
                                                                               typeof(IPlatformService))); container.RegisterType<CancelHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(CancelRequestValidator)),
                                                                                new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndSubjectServiceProvider)),
                                                                                new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndSubjectForCertOpsServiceProviderValidator)),
                                                                                typeof(ICardServiceProviderFactory),
                                                                                typeof(ICmsService),
                                                                                typeof(IPlatformService))); container.RegisterType<SelfServiceVerifyPinHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(SelfServiceVerifyPinRequestValidator)),
                                                                                             new ResolvedParameter<IBaseServiceProvider>(nameof(SubjectServiceProvider)),
                                                                                             new ResolvedParameter<IBaseServiceProviderValidator>(nameof(SelfServiceVerifyPinServiceProviderValidator)),
                                                                                             typeof(ICardServiceProviderFactory),
                                                                                             typeof(IPlatformService)));
            // The self-service unlock path pairs SubjectServiceProvider with the unlock-specific
            // service-provider validator. It also passes ICmsService, which verify-PIN does not.
            container.RegisterType<SelfServiceUnlockHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(SelfServiceUnlockRequestValidator)),
                                                                                      new ResolvedParameter<IBaseServiceProvider>(nameof(SubjectServiceProvider)),
                                                                                      new ResolvedParameter<IBaseServiceProviderValidator>(nameof(SelfServiceUnlockServiceProviderValidator)),
                                                                                      typeof(ICardServiceProviderFactory),
                                                                                      typeof(ICmsService),
                                                                                      typeof(IPlatformService)));
            // The first constructor argument here is a service provider, not a request validator.
            // It is UnknownSubjectServiceProvider, which only this handler uses, paired with its
            // own serial-number validator.
            container.RegisterType<SelfServiceGetSerialNumberHandler>(new InjectionConstructor(new ResolvedParameter<IBaseServiceProvider>(nameof(UnknownSubjectServiceProvider)),
                                                                                               new ResolvedParameter<IBaseServiceProviderValidator>(nameof(SelfServiceGetSerialNumberServiceProviderValidator)),
                                                                                               typeof(ICardServiceProviderFactory),
                                                                                               typeof(IPlatformService)));
            // Holds RaUnlock and then RaChangePin, which starts at the end of the RaUnlock call.
            // Both use the RA-and-subject provider and validator. RaChangePin adds
            // IChangePinHandlerHelper before IPlatformService, while SelfChangePinHandler below
            // takes that helper last, so each list mirrors its own constructor.
            container.RegisterType<RaUnlockHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(RaUnlockRequestValidator)),
                                                                             new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndSubjectServiceProvider)),
                                                                             new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndSubjectServiceProviderValidator)),
                                                                             typeof(ICardServiceProviderFactory),
                                                                             typeof(ICmsService),
                                                                            typeof(IPlatformService))); container.RegisterType<RaChangePinHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(RaChangePinRequestValidator)),
                                                                                  new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndSubjectServiceProvider)),
                                                                                  new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndSubjectServiceProviderValidator)),
                                                                                  typeof(ICardServiceProviderFactory),
                                                                                  typeof(ICmsService),
                                                                                  typeof(IChangePinHandlerHelper),
                                                                                  typeof(IPlatformService)));
            // The self path uses SubjectServiceProvider with SubjectServiceProviderValidator; the
            // RA variants pair RaAndSubject types instead.
            container.RegisterType<SelfChangePinHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(SelfChangePinRequestValidator)),
                                                                                  new ResolvedParameter<IBaseServiceProvider>(nameof(SubjectServiceProvider)),
                                                                                  new ResolvedParameter<IBaseServiceProviderValidator>(nameof(SubjectServiceProviderValidator)),
                                                                                  typeof(ICardServiceProviderFactory),
                                                                                  typeof(ICmsService),
                                                                                  typeof(IPlatformService),
                                                                                  typeof(IChangePinHandlerHelper)));
            // Repair shares Cancel's provider and cert-ops validator. It also takes
            // IIssuanceHandlerHelper, the same helper the issue handlers use.
            container.RegisterType<RepairHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(RepairRequestValidator)),
                                                                           new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndSubjectServiceProvider)),
                                                                           new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndSubjectForCertOpsServiceProviderValidator)),
                                                                           typeof(ICardServiceProviderFactory),
                                                                           typeof(IIssuanceHandlerHelper),
                                                                           typeof(ICmsService),
                                                                           typeof(IPlatformService)));
            // Receives the same request validator, provider and service-provider validator as
            // RaRenewHandler below, but without IRenewHandlerHelper.
            container.RegisterType<ValidateForRaRenewHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(RaRenewRequestValidator)),
                                                                                       new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndSubjectServiceProvider)),
                                                                                       new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndSubjectForCertOpsServiceProviderValidator)),
                                                                                       typeof(ICardServiceProviderFactory),
                                                                                       typeof(ICmsService),
                                                                                       typeof(IPlatformService)));
            // Uses SubjectServiceProviderValidator, whereas SelfRenewHandler below takes
            // SelfRenewServiceProviderValidator, although both share SelfRenewRequestValidator and
            // SubjectServiceProvider.
            container.RegisterType<ValidateForSelfRenewHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(SelfRenewRequestValidator)),
                                                                                         new ResolvedParameter<IBaseServiceProvider>(nameof(SubjectServiceProvider)),
                                                                                         new ResolvedParameter<IBaseServiceProviderValidator>(nameof(SubjectServiceProviderValidator)),
                                                                                         typeof(ICardServiceProviderFactory),
                                                                                         typeof(ICmsService),
                                                                                         typeof(IPlatformService)));
            // Adds IRenewHandlerHelper between the card factory and ICmsService. That helper is an
            // unnamed transient registration further down.
            container.RegisterType<RaRenewHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(RaRenewRequestValidator)),
                                                                            new ResolvedParameter<IBaseServiceProvider>(nameof(RaAndSubjectServiceProvider)),
                                                                            new ResolvedParameter<IBaseServiceProviderValidator>(nameof(RaAndSubjectForCertOpsServiceProviderValidator)),
                                                                            typeof(ICardServiceProviderFactory),
                                                                            typeof(IRenewHandlerHelper),
                                                                            typeof(ICmsService),
                                                                            typeof(IPlatformService)));
            // The argument order ends with IPlatformService then ICmsService, the reverse of
            // RaRenewHandler. Each list mirrors its own constructor's parameter order.
            container.RegisterType<SelfRenewHandler>(new InjectionConstructor(new ResolvedParameter<IBaseRequestValidator>(nameof(SelfRenewRequestValidator)),
                                                                              new ResolvedParameter<IBaseServiceProvider>(nameof(SubjectServiceProvider)),
                                                                              new ResolvedParameter<IBaseServiceProviderValidator>(nameof(SelfRenewServiceProviderValidator)),
                                                                              typeof(ICardServiceProviderFactory),
                                                                              typeof(IRenewHandlerHelper),
                                                                              typeof(IPlatformService),
                                                                              typeof(ICmsService)));

            // These printer and card-movement handlers are registered with no
            // InjectionConstructor. Unity therefore picks their constructor by its default rules
            // and resolves every parameter from unnamed registrations only.
            container.RegisterType<GetPrinterListHandler>();
            container.RegisterType<SetPrinterDetailsHandler>();
            container.RegisterType<FeedSmartcardHandler>();
            container.RegisterType<EjectCardHandler>();
            #endregion

            #region Card Management Handlers
            // No lifetime manager is given, so each resolve, and so each handler built, gets a new
            // helper instance.
            container.RegisterType<IChangePinHandlerHelper, ChangePinHandlerHelper>();

            #region Issue
            // Injected by type into the issue, issue-and-print and repair handlers.
            container.RegisterType<IIssuanceHandlerHelper, IssuanceHandlerHelper>();
            #endregion

            #region Print
            // Injected by type into the issue-and-print and print-only handlers.
            container.RegisterType<IPrintingHandlerHelper, PrintingHandlerHelper>();
            #endregion
            #endregion

            #region Validation
            // Transient like the other helpers; both renew handlers receive it by type.
            container.RegisterType<IRenewHandlerHelper, RenewHandlerHelper>();
            // Unnamed mapping, resolved by type wherever a constructor asks for this interface.
            container.RegisterType<IServiceProviderValidatorHelper, ServiceProviderValidatorHelper>();
            container.RegisterType<ISelfRenewServiceProviderValidatorHelper, SelfRenewServiceProviderValidatorHelper>();
            // Almost every handler above names ICardServiceProviderFactory by type, and each
            // resolve creates a new factory because no lifetime manager is set.
            container.RegisterType<ICardServiceProviderFactory, CardServiceProviderFactory>();
            // Registered transient and unnamed like the card factory.
            container.RegisterType<IPrinterServiceProviderFactory, PrinterServiceProviderFactory>();
            #endregion

            #region Callback
            // Transient: each consumer gets its own wrapper instance.
            container.RegisterType<ICallbackWrapper, CallbackWrapper>();
            #endregion

            // ContainerControlledLifetimeManager makes the first resolve create the instance and
            // every later resolve from this container return that same object. Unity disposes it
            // with the container if it implements IDisposable.
            container.RegisterType<IWebRequestFactory, WebRequestFactory>(new ContainerControlledLifetimeManager());
            // Handlers are transient but ICmsService is a container singleton. Every handler
            // instance therefore shares one CmsService, and any state it keeps lives across
            // requests.
            container.RegisterType<ICmsService, CmsService>(new ContainerControlledLifetimeManager());
            // The adapter, Cms and serializer registrations are each one shared instance too, so
            // whatever CmsService receives through these interfaces is reused rather than rebuilt
            // per request.
            container.RegisterType<ICmsAdapter, CmsAdapter>(new ContainerControlledLifetimeManager());
            container.RegisterType<ICms, Cms>(new ContainerControlledLifetimeManager());
            // The serializer is shared across all users of ICmsSerializer in this container.
            container.RegisterType<ICmsSerializer, CmsSerializer>(new ContainerControlledLifetimeManager());

            // One CryptUtility instance serves every consumer for the container's lifetime.
            container.RegisterType<ICryptUtility, CryptUtility>(new ContainerControlledLifetimeManager());

            #region PC/SC
            // A single WinscardAdapter means all PC/SC access resolved through this container goes
            // through one object.
            container.RegisterType<IWinscardAdapter, WinscardAdapter>(new ContainerControlledLifetimeManager());
            // The smart-card adapter factory is likewise one shared instance.
            container.RegisterType<ISmartCardAdapterFactory, SmartCardAdapterFactory>(new ContainerControlledLifetimeManager());
            #endregion

            #region Platform
            // PlatformAdapter is a container singleton alongside PlatformService.
            container.RegisterType<IPlatformAdapter, PlatformAdapter>(new ContainerControlledLifetimeManager());
            // IPlatformService is passed by type to every explicitly wired handler above, so all
            // of them receive this one PlatformService.
            container.RegisterType<IPlatformService, PlatformService>(new ContainerControlledLifetimeManager());
            #endregion

            #region SP35
            // One SP35Adapter instance for the container's lifetime.
            container.RegisterType<ISP35Adapter, SP35Adapter>(new ContainerControlledLifetimeManager());
            #endregion

            #region Magicard
            // One MagicardAdapter instance for the container's lifetime, resolved by type wherever
            // IMagicardAdapter is requested.
            container.RegisterType<IMagicardAdapter, MagicardAdapter>(new ContainerControlledLifetimeManager());
            #endregion
        }
    }
}
