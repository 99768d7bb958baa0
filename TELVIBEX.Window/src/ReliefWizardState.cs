/*
 * Tracks a linear wizard that moves through Crystal, Focus, Model and Parameters. It keeps a
 * private copy of the crystal settings and the focus and model confirmation flags. Advance moves
 * forward one step when that step's requirement is met and otherwise reports an error key. Back
 * and material changes withdraw confirmations. CanMark requires every confirmation together with
 * the final step.
 */
namespace TELVIBEX.Window;
using TELVIBEX.Core.Relief;

public sealed class ReliefWizardState{
 private CrystalFitSettings? _crystal;
 public ReliefWizardStep Step{get;private set;}
 public bool FocusConfirmed{get;private set;}
 public bool ModelConfirmed{get;private set;}
 public void ConfigureCrystal(CrystalFitSettings settings){
  ArgumentNullException.ThrowIfNull(settings);
  settings.Validate();
  // Only size and margin count as a material change; changing AutoFit alone keeps the
  // confirmations and the current step.
  bool materialChanged=_crystal is null||_crystal.SizeX!=settings.SizeX||
   _crystal.SizeY!=settings.SizeY||_crystal.SizeZ!=settings.SizeZ||
   _crystal.Margin!=settings.Margin;
  // Stores a new settings instance, so later edits to the caller's object do not affect the
  // wizard.
  _crystal=new(){SizeX=settings.SizeX,SizeY=settings.SizeY,SizeZ=settings.SizeZ,
   Margin=settings.Margin,AutoFit=settings.AutoFit};
  if(materialChanged){
   // Changed geometry invalidates the physical focus and any selected model.
   FocusConfirmed=ModelConfirmed=false;
   if(Step>ReliefWizardStep.Focus)Step=ReliefWizardStep.Focus;
  }
 }
 public bool Advance(bool focusConfirmed,bool hasModel,bool busy,out string? errorKey){
  errorKey=null;if(busy){errorKey="Wizard_Busy";return false;}
  switch(Step){
   case ReliefWizardStep.Crystal:
    if(_crystal is null){errorKey="Wizard_NeedCrystal";return false;}
    Step=ReliefWizardStep.Focus;return true;
   case ReliefWizardStep.Focus:
    if(!focusConfirmed){errorKey="Wizard_NeedFocus";return false;}
    FocusConfirmed=true;Step=ReliefWizardStep.Model;return true;
   case ReliefWizardStep.Model:
    if(!hasModel){errorKey="Wizard_NeedModel";return false;}
    ModelConfirmed=true;Step=ReliefWizardStep.Parameters;return true;
  }
  // Returns false with a null error key on Parameters or any other step, because forward movement
  // ends there.
  return false;
 }
 public void Back(bool busy){
  if(busy||Step==ReliefWizardStep.Crystal)return;
  // Relies on the enum order to step back. Leaving Parameters or Model drops the model
  // confirmation, and landing on Focus or Crystal also drops the focus confirmation.
  Step=Step-1;ModelConfirmed=false;if(Step<=ReliefWizardStep.Focus)FocusConfirmed=false;
 }
 public bool CanMark(bool hasModel,bool busy)
  => !busy&&_crystal is not null&&FocusConfirmed&&ModelConfirmed&&hasModel&&
     Step==ReliefWizardStep.Parameters;
}
