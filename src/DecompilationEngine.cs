namespace Compilation.Engine
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using DriveWorksEZ.Base;
	using DriveWorksEZ.Base.Enums;
	using DriveWorksEZ.Base.Data;

	/// <summary>
	/// Encapsulates the decompilation logic.
	/// </summary>
	public class DecompilationEngine
	{
		private ReferenceBlocks referenceBlocks;
		private List<SubroutinePortInfo> availableSubroutines;
		private List<ISpecialConnection> subRoutineRegisters;
		private List<ISpecialConnection> temporaryRegisters;

		/// <summary>
		/// Gets or sets the uploaded program.
		/// </summary>
		public UploadedProgram UploadedProgram { get; set; } = new UploadedProgram();

		/// <summary>
		/// Gets or sets the decompilation data.
		/// </summary>
		public DecompilationData DecompilationData { get; set; } = new DecompilationData();

		/// <summary>
		/// Initializes a new instance of the <see cref="DecompilationEngine" /> class.
		/// </summary>
		/// <param name="referenceBlocks">
		/// The reference blocks.
		/// </param>
		/// <param name="availableSubroutines">
		/// The available subroutines.
		/// </param>
		/// <param name="subRoutineRegisters">
		/// The subroutine registers.
		/// </param>
		/// <param name="temporaryRegisters">
		/// The temporary registers.
		/// </param>
		public DecompilationEngine(ReferenceBlocks referenceBlocks, List<SubroutinePortInfo> availableSubroutines, List<ISpecialConnection> subRoutineRegisters, List<ISpecialConnection> temporaryRegisters)
		{
			this.referenceBlocks = referenceBlocks;
			this.availableSubroutines = availableSubroutines;
			this.subRoutineRegisters = subRoutineRegisters;
			this.temporaryRegisters = temporaryRegisters;
		}

		/// <summary>
		/// Sets up the uploaded connections.
		/// </summary>
		/// <param name="connectors">
		/// The connectors.
		/// </param>
		internal void SetupConnections(List<UploadedConnector> connectors)
		{
			// Connectors are read as consecutive source/target pairs. An odd trailing connector
			// makes connectors[i + 1] throw ArgumentOutOfRangeException.
			for (var i = 0; i < connectors.Count; i += 2)
			{
				UploadedProgram.Connections.Add(new UploadedConnection(connectors[i], connectors[i + 1]));
			}
		}

		/// <summary>
		/// Decompiles the block groups.
		/// </summary>
		/// <returns>
		/// The <see cref="UploadedProgram" /> containing the decompiled block groups.
		/// </returns>
		internal UploadedProgram Decompile()
		{
			try
			{
				foreach (var connection in UploadedProgram.Connections)
				{
					// A null reference port means the value belongs to no template port. It is
					// then resolved through the subroutine or temporary registers.
					var originalSourceReferencePort = referenceBlocks.GetReferencePort(connection.SourceOutput.Value);
					var referenceTargetPort = referenceBlocks.GetReferencePort(connection.TargetInput.Value);
					var index = UploadedProgram.Connections.IndexOf(connection);
					var nextConnection = UploadedProgram.Connections.ElementAtOrDefault(index + 1);
					// For target value 159, the target port becomes the first input of the block
					// whose output the next connection reads.
					if (connection.TargetInput.Value == 159)
					{
						referenceTargetPort = referenceBlocks.GetReferencePort(nextConnection.SourceOutput.Value).AssociatedBlock.InputPorts[0];
					}

					Block sourceBlock = null;
					Block targetBlock = null;

					if (referenceTargetPort == null)
					{
						targetBlock = GetTargetBlockFromTempRegisters(connection.TargetInput, referenceTargetPort);
					}
					else
					{
						var identicalReferenceBlock = referenceTargetPort.AssociatedBlock == originalSourceReferencePort?.AssociatedBlock;
						targetBlock = GetTargetBlockFromPort(referenceTargetPort, connection.TargetInput.ConnectionNumber, identicalReferenceBlock);
					}

					if (originalSourceReferencePort == null)
					{
						sourceBlock = GetSourceBlockFromTempRegisters(connection.SourceOutput);
					}
					else
					{
						// An existing source block is reused only when the target differs from the
						// previous connection's target. Targets without an output port count as
						// end blocks.
						sourceBlock = GetSourceBlockFromPort(originalSourceReferencePort, connection.SourceOutput.ConnectionNumber, !(DecompilationData.PreviousTargetBlock == targetBlock), targetBlock.OutputPort == null);
					}

					if (targetBlock != null)
					{
						targetBlock.MarkUse(connection.TargetInput.Value);
						referenceTargetPort?.MarkUse(targetBlock.Number);
					}

					if (sourceBlock != null)
					{
						sourceBlock.MarkUse(connection.SourceOutput.Value);
						originalSourceReferencePort?.MarkUse(sourceBlock.Number);
					}

					// Marks the source as feeding an Oper block. GetSourceBlockFromPort then
					// builds a fresh source for the next non-end target.
					if (targetBlock?.OutputPort != null)
					{
						sourceBlock.OperBlockConnectionInUse = true;
					}

					DecompilationData.PreviousTargetBlock = targetBlock;

					var sourcePort = sourceBlock?.OutputPort;
					// Register targets have a single input port, so the first one is taken.
					var targetPort = referenceTargetPort == null ? targetBlock?.InputPorts?.FirstOrDefault() : targetBlock?.InputPorts?.FirstOrDefault(ip => ip.Id == referenceTargetPort.Id);

					sourcePort.ConnectedPorts.Add(targetPort);
					targetPort.ConnectedPorts.Add(sourcePort);
					DecompilationData.TemporaryLinks.Add(new Link(sourceBlock.Number, sourcePort.Id, targetBlock.Number, targetPort.Id));

					var sourceReferenceBlock = originalSourceReferencePort?.AssociatedBlock;
					var targetReferenceBlock = referenceTargetPort?.AssociatedBlock;
					// True when the next connection reads the same source value. The group stays
					// open, and the reference ports are kept in use.
					var connectionToEndBlock = connection.SourceOutput.Value == nextConnection?.SourceOutput?.Value;
					var appliedReferenceTargetPort = sourceReferenceBlock == targetReferenceBlock ? referenceTargetPort : null;
					// Clearing a fully used reference block lets later connections create new
					// instances of it. The port just used is cleared only when source and target
					// share the reference block.
					if ((sourceReferenceBlock?.AllPortsInUse() ?? false) && !connectionToEndBlock)
					{
						sourceReferenceBlock.ClearPorts(appliedReferenceTargetPort);
					}

					if ((targetReferenceBlock?.AllPortsInUse() ?? false) && !(connectionToEndBlock && appliedReferenceTargetPort != null))
					{
						if (!((targetReferenceBlock.OutputPort?.InUse) ?? false))
						{
							targetReferenceBlock.ClearPorts(null);
						}
					}

					var blockRegistersExist = DecompilationData.TemporaryBlockGroupRegisters.Any();
					var temporaryOutBlockGroupRegistersConnectedToSomething = !blockRegistersExist || DecompilationData.TemporaryBlockGroupRegisters.All(t => t.OutputPort.ConnectedPorts.Any());

					// A group closes once every collected block and register has all its ports in
					// use and the next connection does not share this source. Its temporary state
					// is then reset for the next group.
					if (!DecompilationData.TemporaryBlocks.Any(t => t.AnyPortsUnused()) &&
						!DecompilationData.TemporaryBlockGroupRegisters.Any(t => t.AnyPortsUnused()) &&
						connectionToEndBlock == false)
					{
						if (blockRegistersExist)
						{
							UpdateTemporaryBlockRegisters();
						}

						UploadedProgram.Groups.Add(new UploadedGroup(DecompilationData.TemporaryBlocks, DecompilationData.TemporaryLinks, DecompilationData.IsSubroutineGroup, null));
						DecompilationData.IsSubroutineGroup = false;
						DecompilationData.TemporaryBlockGroupRegisters.Clear();
						DecompilationData.TemporaryBlocks.Clear();
						DecompilationData.TemporaryLinks.Clear();
					}
				}
			}
			catch (Exception ex)
			{
				UploadedProgram.Errors.Add(new CompilationError(CompilationErrorType.Other, ex.Message));
			}

			// Subroutine groups go first. OrderByDescending is stable, so the order within each
			// kind is kept.
			UploadedProgram.Groups = UploadedProgram.Groups.OrderByDescending(g => g.IsSubroutineGroup).ToList();
			UploadedProgram.Groups = CombineBlockGroups(UploadedProgram.Groups);
			return UploadedProgram;
		}

		/// <summary>
		/// Updates the temporary block registers.
		/// </summary>
		private void UpdateTemporaryBlockRegisters()
		{
			// Each register block with Id 0 is removed. Its writer's port is joined directly to
			// its reader's port, and the two links through the register become one link. Each side
			// is expected to have exactly one connection.
			foreach (var temporaryRegister in DecompilationData.TemporaryBlocks.Where(block => block.Id == 0).ToList())
			{
				var outputPort = temporaryRegister.OutputPort;
				var connectedOutputBlockPort = outputPort.ConnectedPorts.FirstOrDefault();
				var connectedOutputBlock = connectedOutputBlockPort.AssociatedBlock;
				var inputPort = temporaryRegister.InputPorts.FirstOrDefault().ConnectedPorts.FirstOrDefault();
				var connectedInputBlock = inputPort.AssociatedBlock;

				connectedInputBlock.OutputPort = inputPort;
				connectedOutputBlock.InputPorts.RemoveAll(ip => ip.Value == connectedOutputBlockPort.Value);
				connectedOutputBlock.InputPorts.Add(connectedOutputBlockPort);

				DecompilationData.TemporaryLinks.RemoveAll(l => l.SourceBlockNumber == temporaryRegister.Number);
				DecompilationData.TemporaryLinks.RemoveAll(l => l.TargetBlockNumber == temporaryRegister.Number);

				DecompilationData.TemporaryLinks.Add(new Link(connectedInputBlock.Number, inputPort.Id, connectedOutputBlock.Number, connectedOutputBlockPort.Id));
			}

			DecompilationData.TemporaryBlocks.RemoveAll(b => b.Id == 0);
		}

		/// <summary>
		/// Gets the source block from port.
		/// </summary>
		/// <param name="referenceSourcePort">
		/// The reference source port.
		/// </param>
		/// <param name="connectionNumber">
		/// The connection number.
		/// </param>
		/// <param name="useExistingBlock">
		/// The use existing block.
		/// </param>
		/// <param name="targetIsEndBlock">
		/// The target is end block.
		/// </param>
		/// <returns>
		/// The <see cref="Block" />.
		/// </returns>
		private Block GetSourceBlockFromPort(ReferencePort referenceSourcePort, int connectionNumber, bool useExistingBlock, bool targetIsEndBlock)
		{
			Block sourceBlock = null;
			var generateNewBlock = false;

			// Reuses the highest-numbered collected block whose number is already in use on this
			// reference block and whose inputs are all used.
			if (referenceSourcePort?.AssociatedBlock?.AnyPortsInUse() == true && useExistingBlock)
			{
				var inUseBlockNumbers = referenceSourcePort.AssociatedBlock.GetInUseBlockNumbers();
				sourceBlock = DecompilationData.TemporaryBlocks.OrderByDescending(b => b.Number)
					.FirstOrDefault(b => inUseBlockNumbers.Contains(b.Number) && (b.InputPorts == null || b.InputPorts.Count == 0 || b.InputPorts.All(p => p.InUse)));

				if (sourceBlock.OperBlockConnectionInUse && !targetIsEndBlock)
				{
					generateNewBlock = true;
				}
			}
			else
			{
				generateNewBlock = true;
			}

			if (generateNewBlock)
			{
				sourceBlock = new Block(referenceSourcePort?.AssociatedBlock, connectionNumber);
				DecompilationData.TemporaryBlocks.Add(sourceBlock);
			}

			return sourceBlock;
		}

		/// <summary>
		/// Gets the target block from port.
		/// </summary>
		/// <param name="referenceTargetPort">
		/// The reference target port.
		/// </param>
		/// <param name="connectionNumber">
		/// The connection number.
		/// </param>
		/// <param name="identicalReferenceBlock">Indicates if the source and target reference blocks are the same.</param>
		/// <returns>
		/// The <see cref="Block" />.
		/// </returns>
		private Block GetTargetBlockFromPort(ReferencePort referenceTargetPort, int connectionNumber, bool identicalReferenceBlock)
		{
			Block targetBlock = null;
			var associatedBlock = referenceTargetPort?.AssociatedBlock;

			var existingBlocks = DecompilationData.TemporaryBlocks;
			// Reuses the first collected block that still has an unused input with this value.
			// Otherwise a new block is created, numbered by the connection number.
			targetBlock = existingBlocks.FirstOrDefault(b => b.InputPorts != null && b.InputPorts.Any(p => !p.InUse && p.Value == referenceTargetPort?.Value));

			if (targetBlock == null)
			{
				targetBlock = new Block(associatedBlock, connectionNumber);
				DecompilationData.TemporaryBlocks.Add(targetBlock);
			}

			return targetBlock;
		}

		/// <summary>
		/// Gets the source block from temporary registers.
		/// </summary>
		/// <param name="sourceOutput">
		/// The source output.
		/// </param>
		/// <returns>
		/// The <see cref="Block" />.
		/// </returns>
		private Block GetSourceBlockFromTempRegisters(UploadedConnector sourceOutput)
		{
			Block sourceBlock = null;
			// Subroutine registers are checked before temporary registers.
			var sourceSubroutineRegister = subRoutineRegisters.FirstOrDefault(register => register.ReadValue == sourceOutput.Value);
			var sourceTemporaryRegister = temporaryRegisters.FirstOrDefault(register => register.ReadValue == sourceOutput.Value);

			if (sourceSubroutineRegister != null)
			{
				// Source block turned to input corresponding to the subroutine port

				var subroutinePortInfo = availableSubroutines.FirstOrDefault(s => sourceOutput.Value == s.ExternalOutputPort.Value);
				sourceBlock = new Block(subroutinePortInfo.Id, sourceOutput.ConnectionNumber);
				var sourcePort = new Port(subroutinePortInfo.ExternalOutputPort.Id, PortType.Input, sourceOutput.ConnectionNumber, sourceOutput.Value, null, sourceBlock);

				sourceBlock.OutputPort = sourcePort;
			}
			else if (sourceTemporaryRegister != null)
			{
				// Source block turned to a temporary output

				sourceBlock = DecompilationData.TemporaryBlockGroupRegisters.FirstOrDefault(t => t.OutputPort.Value == sourceTemporaryRegister.ReadValue);
				var sourcePort = new Port(0, PortType.Input, sourceOutput.ConnectionNumber, sourceOutput.Value, null, sourceBlock);
				if (sourceBlock != null)
				{
					sourceBlock.OutputPort = sourcePort;
				}
			}

			// A block is added once per Number.
			if (!DecompilationData.TemporaryBlocks.Any(t => t.Number == sourceBlock.Number))
			{
				DecompilationData.TemporaryBlocks.Add(sourceBlock);
			}

			return sourceBlock;
		}

		/// <summary>
		/// Gets the target block from temporary registers.
		/// </summary>
		/// <param name="targetInput">
		/// The target input.
		/// </param>
		/// <param name="referenceTargetPort">
		/// The reference target port.
		/// </param>
		/// <returns>
		/// The <see cref="Block" />.
		/// </returns>
		private Block GetTargetBlockFromTempRegisters(UploadedConnector targetInput, ReferencePort referenceTargetPort)
		{
			Block targetBlock = null;
			var targetSubroutineRegister = subRoutineRegisters.FirstOrDefault(register => register.WriteValue == targetInput.Value);
			var targetTemporaryRegister = temporaryRegisters.FirstOrDefault(register => register.WriteValue == targetInput.Value);

			if (targetSubroutineRegister != null)
			{
				// Target block turned to output corresponding to the subroutine port

				var subroutinePortInfo = availableSubroutines.FirstOrDefault(s => targetInput.Value == s.InternalOutputPort.Value);
				targetBlock = new Block(subroutinePortInfo.InternalOutputPort.Id, targetInput.ConnectionNumber);
				var targetPort = new Port(subroutinePortInfo.InternalOutputPort.Id, PortType.Input, targetInput.ConnectionNumber, targetInput.Value, null, targetBlock);
				targetBlock.InputPorts = new List<Port> { targetPort };

				DecompilationData.IsSubroutineGroup = true;
			}
			else if (targetTemporaryRegister != null)
			{
				// Target block turned to a temporary input

				targetBlock = new Block(0, targetInput.ConnectionNumber);
				var targetPort = new Port(0, PortType.Input, targetInput.ConnectionNumber, targetTemporaryRegister.WriteValue, null, targetBlock);
				targetBlock.InputPorts = new List<Port> { targetPort };
				var targetOutputPort = new Port(0, PortType.Input, 0, targetTemporaryRegister.ReadValue, null, targetBlock);
				targetBlock.OutputPort = targetOutputPort;
				DecompilationData.TemporaryBlockGroupRegisters.Add(targetBlock);
			}

			if (!DecompilationData.TemporaryBlocks.Any(t => t.Number == targetBlock.Number))
			{
				DecompilationData.TemporaryBlocks.Add(targetBlock);
			}

			return targetBlock;
		}

		/// <summary>
		/// Combine groups that are too small into one group
		/// </summary>
		/// <param name="originalGroups">List of block groups before combining</param>
		/// <returns>List of block groups after combining</returns>
		private List<UploadedGroup> CombineBlockGroups(List<UploadedGroup> originalGroups)
		{
			var combinedBlockGroups = new List<UploadedGroup>();
			UploadedGroup tempGroup = null;
			var subGroupIndex = 0;

			foreach (var blockGroup in originalGroups.ToList())
			{
				subGroupIndex++; // In compiled programs the subgroup index starts from 1. Keeping the same value for +ve diff purposes.

				// If the block group is a subroutine group, no need to try to combine with another group
				if (blockGroup.IsSubroutineGroup)
				{
					if (tempGroup != null)
					{
						combinedBlockGroups.Add(tempGroup);
						tempGroup = null;
					}

					blockGroup.UploadedSubGroups.Add(new UploadedSubGroup(blockGroup.Blocks, blockGroup.Links, subGroupIndex));
					combinedBlockGroups.Add(blockGroup);
				}
				else if (tempGroup == null)
				{
					// Start a new sub group
					subGroupIndex = 1;
					tempGroup = blockGroup;
					tempGroup.UploadedSubGroups.Add(new UploadedSubGroup(blockGroup.Blocks, blockGroup.Links, subGroupIndex));
				}
				else if (blockGroup.Blocks.Count + tempGroup.Blocks.Count > 20)
				{
					// Can't combine, add temp group to combinedBlockGroups, and make the new group the temp group. If it also has more than 20, add to list
					combinedBlockGroups.Add(tempGroup);
					subGroupIndex = 1;
					tempGroup = blockGroup;
					tempGroup.UploadedSubGroups.Add(new UploadedSubGroup(blockGroup.Blocks, blockGroup.Links, subGroupIndex));

					// A group over 20 blocks on its own is emitted at once and never merged.
					if (blockGroup.Blocks.Count > 20)
					{
						combinedBlockGroups.Add(blockGroup);
						tempGroup = null;
					}
				}
				else
				{
					//Can combine groups
					tempGroup.UploadedSubGroups.Add(new UploadedSubGroup(blockGroup.Blocks, blockGroup.Links, subGroupIndex));
					// Union drops blocks and links already present in the pending group.
					tempGroup = new UploadedGroup(
						tempGroup.Blocks.Union(blockGroup.Blocks),
						tempGroup.Links.Union(blockGroup.Links),
						tempGroup.IsSubroutineGroup,
						tempGroup.UploadedSubGroups);
				}
			}

			// Emits the trailing pending group unless it is empty.
			if (tempGroup?.Blocks.Count > 0)
			{
				combinedBlockGroups.Add(tempGroup);
			}

			return combinedBlockGroups;
		}
	}
}
