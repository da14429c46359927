/*
 * Maps short command names to factories by calling CommandEngine.Register once per alias, passing
 * the name and a parameterless lambda that builds a command object. The aliases are grouped by
 * topic. Several names often point at one command class, such as H, BH and -H for hatching. A few
 * factories configure the new object through a constructor argument or an object initializer, so
 * two aliases that reach the same class can still start it in different modes. The lambdas create
 * a new object on every call, and the class keeps no state of its own.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// Registers standard short aliases from AutoCAD <c>acad.pgp</c>.
/// </summary>
public static class AcadPgpAliases
{
    /// <summary>
    /// Needs a non-null engine, since every line calls it directly. The registrations run top to
    /// bottom in one pass, and nothing is returned.
    /// </summary>
    public static void Register(CommandEngine engine)
    {
        // arch-3dp-construction
        engine.Register("L", () => new LineCommand());
        engine.Register("PL", () => new PlineCommand());
        engine.Register("C", () => new CircleCommand());
        engine.Register("A", () => new ArcCommand());
        engine.Register("REC", () => new RectangCommand());
        engine.Register("EL", () => new EllipseCommand());
        engine.Register("POL", () => new PolygonCommand());
        engine.Register("SPL", () => new SplineCommand());
        engine.Register("XL", () => new XlineCommand());
        engine.Register("PO", () => new PointCommand());
        engine.Register("DO", () => new DonutCommand());
        engine.Register("H", () => new HatchCommand());
        // BH and -H build exactly the same default HatchCommand as H. Nothing here tells the dash
        // form apart from the plain one.
        engine.Register("BH", () => new HatchCommand());
        engine.Register("-H", () => new HatchCommand());
        engine.Register("GD", () => new GradientCommand());
        engine.Register("BO", () => new BoundaryCommand());
        // -BO, like -H, creates the same default BoundaryCommand as its plain alias.
        engine.Register("-BO", () => new BoundaryCommand());
        engine.Register("REG", () => new RegionCommand());
        engine.Register("SO", () => new SolidCommand());
        engine.Register("ML", () => new MlineCommand());
        engine.Register("RC", () => new RevCloudCommand());

        // arch-3dp-modification
        engine.Register("E", () => new EraseCommand());
        engine.Register("M", () => new MoveCommand());
        engine.Register("CO", () => new CopyCommand());
        // CP is a second name for CopyCommand with no difference in setup.
        engine.Register("CP", () => new CopyCommand());
        engine.Register("MI", () => new MirrorCommand());
        engine.Register("RO", () => new RotateCommand());
        engine.Register("SC", () => new ScaleCommand());
        engine.Register("O", () => new OffsetCommand());
        engine.Register("EX", () => new ExtendCommand());
        engine.Register("TR", () => new TrimCommand());
        engine.Register("F", () => new FilletCommand());
        engine.Register("CHA", () => new ChamferCommand());
        engine.Register("AR", () => new ArrayCommand());
        // -AR builds an ArrayCommand identical to the one AR builds.
        engine.Register("-AR", () => new ArrayCommand());
        engine.Register("S", () => new StretchCommand());
        engine.Register("X", () => new ExplodeCommand());
        engine.Register("J", () => new JoinCommand());
        engine.Register("BR", () => new BreakCommand());
        engine.Register("LEN", () => new LengthenCommand());
        engine.Register("AL", () => new AlignCommand());
        engine.Register("PE", () => new PeditCommand());
        engine.Register("SPE", () => new SplineditCommand());
        engine.Register("MA", () => new MatchPropCommand());
        engine.Register("OV", () => new OverkillCommand());
        // -CH opens ChangeCommand, while the plain CH alias further down is bound to
        // PropertiesCommand. Here the dash selects a different class, not a variant of the same
        // one.
        engine.Register("-CH", () => new ChangeCommand());

        // arch-3dp-annotation
        engine.Register("DT", () => new TextCommand());
        engine.Register("T", () => new MTextCommand());
        // T, MT and -T all build MTextCommand, while DT is bound to the separate TextCommand.
        engine.Register("MT", () => new MTextCommand());
        engine.Register("-T", () => new MTextCommand());
        engine.Register("ED", () => new DdeditCommand());
        engine.Register("ST", () => new StyleCommand());
        engine.Register("SP", () => new SpellCommand());
        engine.Register("D", () => new DimStyleCommand());
        // D and DST both open DimStyleCommand.
        engine.Register("DST", () => new DimStyleCommand());
        // DLI and DAL share DimLinearCommand and differ only in the boolean passed in: false for
        // DLI, true for DAL. That flag is the only thing that separates the two at runtime.
        engine.Register("DLI", () => new DimLinearCommand(false));
        engine.Register("DAL", () => new DimLinearCommand(true));
        engine.Register("DAN", () => new DimAngularCommand());
        engine.Register("DRA", () => new DimRadiusCommand());
        engine.Register("DDI", () => new DimDiameterCommand());
        engine.Register("DOR", () => new DimOrdinateCommand());
        engine.Register("DCO", () => new DimContinueCommand());
        engine.Register("DBA", () => new DimBaselineCommand());
        engine.Register("DCE", () => new DimCenterCommand());
        engine.Register("DJL", () => new DimJoglineCommand());
        engine.Register("DED", () => new DimEditCommand());
        engine.Register("DOV", () => new DimOverrideCommand());
        engine.Register("DRE", () => new DimReassociateCommand());
        // LE and LEAD share LeaderCommand. The string given to the constructor, QLEADER or LEADER,
        // is what separates their runs.
        engine.Register("LE", () => new LeaderCommand("QLEADER"));
        engine.Register("LEAD", () => new LeaderCommand("LEADER"));
        engine.Register("MLE", () => new MLeaderEditCommand());
        engine.Register("MLD", () => new MLeaderCommand());
        engine.Register("MLA", () => new MLeaderAlignCommand());
        engine.Register("MLC", () => new MLeaderCollectCommand());
        engine.Register("MLS", () => new MLeaderStyleCommand());
        engine.Register("TB", () => new TableCommand());
        engine.Register("TS", () => new TableStyleCommand());
        engine.Register("HE", () => new HatchEditCommand());
        engine.Register("TOL", () => new ToleranceCommand());

        // arch-3dp-references
        engine.Register("B", () => new BlockCommand());
        engine.Register("-B", () => new BlockCommand());
        engine.Register("I", () => new InsertCommand());
        engine.Register("-I", () => new InsertCommand { HoiSauDiem = true });
        engine.Register("W", () => new WblockCommand());
        engine.Register("-W", () => new WblockCommand());
        engine.Register("BE", () => new BEditCommand());
        engine.Register("BC", () => new BCloseCommand());
        engine.Register("BS", () => new BSaveCommand());
        engine.Register("ATT", () => new AttdefCommand());
        engine.Register("-ATT", () => new AttdefCommand());
        engine.Register("ATE", () => new EatteditCommand());
        // ATE and ATTE build EatteditCommand, while -ATE builds the separate AtteditCommand class.
        engine.Register("-ATE", () => new AtteditCommand());
        engine.Register("ATTE", () => new EatteditCommand());
        engine.Register("XR", () => new XrefCommand());
        engine.Register("-XR", () => new XrefCommand());
        engine.Register("XA", () => new XAttachCommand());
        engine.Register("XB", () => new XBindCommand());
        engine.Register("-XB", () => new XBindCommand());
        engine.Register("XC", () => new XClipCommand());
        engine.Register("ER", () => new ExternalReferencesCommand());
        engine.Register("IM", () => new ImageCommand());
        engine.Register("-IM", () => new ImageCommand());
        engine.Register("IAT", () => new ImageAttachCommand());
        engine.Register("IAD", () => new ImageAdjustCommand());
        engine.Register("ICL", () => new ImageClipCommand());
        engine.Register("G", () => new GroupCommand());
        engine.Register("-G", () => new GroupCommand());

        // arch-3dp-object-and-display-properties
        engine.Register("LA", () => new LayerCommand());
        // -LA uses its own MinusLayerCommand class instead of the LayerCommand behind LA.
        engine.Register("-LA", () => new MinusLayerCommand());
        engine.Register("LAS", () => new LayerStateCommand());
        // LMAN is a second name for LayerStateCommand.
        engine.Register("LMAN", () => new LayerStateCommand());
        engine.Register("LT", () => new LinetypeCommand());
        engine.Register("-LT", () => new LinetypeCommand());
        // LT, -LT, LTYPE and -LTYPE all yield the same default LinetypeCommand.
        engine.Register("LTYPE", () => new LinetypeCommand());
        engine.Register("-LTYPE", () => new LinetypeCommand());
        engine.Register("LW", () => new LweightCommand());
        engine.Register("LINEWEIGHT", () => new LweightCommand());
        // LWT opens LwdisplayCommand, which differs from the LweightCommand behind LW and
        // LINEWEIGHT.
        engine.Register("LWT", () => new LwdisplayCommand());
        engine.Register("COL", () => new ColorCommand());
        engine.Register("COLOUR", () => new ColorCommand());
        engine.Register("LTS", () => new LtScaleCommand());
        engine.Register("UN", () => new UnitsCommand());
        engine.Register("-UN", () => new UnitsCommand());
        engine.Register("REN", () => new RenameCommand());
        engine.Register("-REN", () => new RenameCommand());

        // arch-3dp-view-control
        engine.Register("Z", () => new ZoomCommand());
        engine.Register("P", () => new PanCommand());
        // -P has a dedicated MinusPanCommand, unlike -B, -W or -XR, which reuse their plain class.
        engine.Register("-P", () => new MinusPanCommand());
        engine.Register("R", () => new RedrawCommand());
        engine.Register("RA", () => new RedrawCommand());
        engine.Register("RE", () => new RegenCommand());
        // R and RA share RedrawCommand, and RE and REA share RegenCommand.
        engine.Register("REA", () => new RegenCommand());
        engine.Register("MS", () => new MSpaceCommand());
        engine.Register("PS", () => new PSpaceCommand());
        engine.Register("UC", () => new UcsCommand());
        engine.Register("MV", () => new MviewCommand());
        engine.Register("LO", () => new LayoutCommand());
        engine.Register("-LAYOUT", () => new LayoutCommand());
        engine.Register("TI", () => new TileModeCommand());
        engine.Register("VS", () => new VsCurrentCommand());
        engine.Register("VSM", () => new VisualStylesCommand());
        engine.Register("-VSM", () => new VisualStylesCommand());
        engine.Register("3DO", () => new Orbit3dCommand());
        engine.Register("ORBIT", () => new Orbit3dCommand());

        // arch-3dp-inquiry
        engine.Register("DI", () => new DistCommand());
        engine.Register("LI", () => new ListCommand());
        engine.Register("AA", () => new AreaCommand());
        engine.Register("DIV", () => new DivideCommand());
        engine.Register("ME", () => new MeasureCommand());
        engine.Register("MEA", () => new MeasureGeomCommand());
        engine.Register("SET", () => new SetVarCommand());

        // arch-3dp-drafting-aids
        engine.Register("OS", () => new OsModeCommand());
        // -OS maps to MinusOsnapCommand, while OS and OSNAP share OsModeCommand.
        engine.Register("-OS", () => new MinusOsnapCommand());
        engine.Register("OSNAP", () => new OsModeCommand());
        engine.Register("SN", () => new SnapModeCommand());
        // SN and SNAP are bound to different classes, SnapModeCommand and SnapCommand.
        engine.Register("SNAP", () => new SnapCommand());
        engine.Register("GRID", () => new GridCommand());
        engine.Register("ORTHO", () => new OrthoModeCommand());
        engine.Register("POLAR", () => new PolarModeCommand());
        engine.Register("DYN", () => new DynModeCommand());

        // arch-3dp-application-and-general-options
        engine.Register("OP", () => new OptionsCommand());
        // OP, DS, SE and DSETTINGS all reach OptionsCommand.
        engine.Register("DS", () => new OptionsCommand());
        engine.Register("SE", () => new OptionsCommand());
        engine.Register("DSETTINGS", () => new OptionsCommand());
        // CH, MO, PR and PROPS all reach PropertiesCommand.
        engine.Register("CH", () => new PropertiesCommand());
        engine.Register("MO", () => new PropertiesCommand());
        engine.Register("PR", () => new PropertiesCommand());
        engine.Register("PROPS", () => new PropertiesCommand());
        engine.Register("QP", () => new QuickpropertiesCommand());
        engine.Register("TP", () => new ToolpalettesCommand());
        engine.Register("TO", () => new ToolbarCommand());
        engine.Register("QCUI", () => new QuickcuiCommand());
        engine.Register("PON", () => new ShowpalettesCommand());
        engine.Register("POFF", () => new HidepalettesCommand());
        engine.Register("FI", () => new FilterCommand());
        engine.Register("AP", () => new AppLoadCommand());
        engine.Register("SCR", () => new ScriptCommand());

        // arch-3dp-file-utilities
        engine.Register("U", () => new UndoOneCommand());
        engine.Register("PRINT", () => new PlotCommand());
        engine.Register("PRE", () => new PreviewCommand());
        engine.Register("EXP", () => new ExportCommand());
        engine.Register("IMP", () => new ImportCommand());
        engine.Register("ZIP", () => new ETransmitCommand());
        engine.Register("DRM", () => new DrawingRecoveryCommand());
        engine.Register("PU", () => new PurgeCommand());
        // -PU alone sets TheoBuoc to true. PU leaves it at PurgeCommand's own initial value.
        engine.Register("-PU", () => new PurgeCommand { TheoBuoc = true });
        engine.Register("QUIT", () => new CloseCommand());
        // QUIT and EXIT both build CloseCommand.
        engine.Register("EXIT", () => new CloseCommand());
        engine.Register("SSM", () => new SheetsetCommand());
        engine.Register("PTW", () => new PublishCommand());
        engine.Register("GEO", () => new GeolocationCommand());
        // GEO, NORTH and NORTHDIR share GeolocationCommand.
        engine.Register("NORTH", () => new GeolocationCommand());
        engine.Register("NORTHDIR", () => new GeolocationCommand());
    }
}
