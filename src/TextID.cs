/// <summary>
/// Ids of the texts shown to the user; JsonController looks each up by its name.
/// </summary>
public enum TextID
{
	hardware_online,
	hardware_offline,
	ok,
	yes,
	no,
	new_firmware_version_ready,
	please_update_firmware,
	recall_target_curve,
	average_all_memories,
	deselect_current_memory,
	clear_all_memories,
	clear_all_memories_question,
	store,
	recall,
	store_current_rta_memory
}
